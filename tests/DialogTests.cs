/*
 * Drives the Configurar API Key and Editar Propiedades CAD dialogs by filling fields and pressing
 * buttons, then checks what was stored in the registry, in custom properties and in host messages.
 * The Configurar test shows the status label's errors for an empty key and a refused key. It then
 * checks that Guardar stores the protected key and the backend URL. The Editar tests build their
 * form from the Rules below, switch configurations, and save to one configuration, to all of them,
 * or, on a sheet-metal part only, record the cut configuration.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Configurar API Key and Editar Propiedades CAD, driven as a user drives them.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void Configurar_ValidatesAndStoresTheKeyProtected()
        {
            using (var s = new Session(backend: true, open: "Chapa.sldprt"))
            {
                // Set by the first handler so that later handlers can tell the Configurar form
                // apart and read the same status label.
                Form config = null;
                Label status = null;
                Ui.Run(() => s.App.ClickCommand("Configurar"),
                    f =>
                    {
                        config = f;
                        // The status label is found by its initial prompt text, before any
                        // validation changes it.
                        status = Ui.All<Label>(f).Single(l => l.Text.StartsWith("Haga clic"));
                        // An empty key must be refused in the label, in crimson, before any
                        // request is made.
                        Ui.All<TextBox>(f).First().Text = "";
                        Ui.Find<Button>(f, "🔍 Validar Licencia").PerformClick();
                        return true;
                    },
                    f => status.Text == "✖ Ingrese primero un Token o API Key." && status.ForeColor == Color.Crimson,
                    f =>
                    {
                        // The surrounding spaces are trimmed, since the stored key decodes to
                        // exactly clave-777.
                        Ui.All<TextBox>(f).First().Text = " clave-777 ";
                        Ui.Find<Button>(f, "🔍 Validar Licencia").PerformClick();
                        return true;
                    },
                    f => status.Text.StartsWith("✖ Licencia no válida") && status.ForeColor == Color.Crimson,
                    f => Ui.Post(Ui.Find<Button>(f, "Guardar")),
                    f => f != config && Ui.Find<Button>(f, "OK") != null && Ui.Post(Ui.Find<Button>(f, "OK")));

                // Saving hides the Configurar form.
                Assert.False(config.Visible);
                using (var key = Registry.CurrentUser.OpenSubKey(AddIn.SubKey))
                {
                    var stored = (string)key.GetValue("ApiKey");
                    // The key is kept with a dpapi: prefix, and the add-in's UnprotectApiKey turns
                    // it back into the typed key.
                    Assert.StartsWith("dpapi:", stored);
                    Assert.Equal("clave-777", AddIn.Call("UnprotectApiKey", stored));
                    Assert.Equal(s.Url, key.GetValue("BackendUrl"));
                }
            }
        }

        /// <summary>
        /// Material gets a fixed list of choices and Montaje is typed assembly_text. Precio,
        /// Longitud, Precio_Longitud and Acabado have no entry in either map.
        /// </summary>
        private static readonly Dictionary<string, string> Rules = new Dictionary<string, string>
        {
            ["CadProperties"] = "Material,Precio,Longitud,Precio_Longitud,Acabado,Montaje",
            ["CadPropertiesOptions"] = "{\"Material\":[\"Acero S275\",\"Aluminio\",\"Acero inoxidable\"]}",
            ["CadPropertyTypes"] = "{\"Montaje\":\"assembly_text\"}"
        };

        /// <summary>
        /// Gives the raw value, or null when Get4 reports the property missing.
        /// </summary>
        private static string Get(CustomPropertyManager cpm, string name) => cpm.Get4(name, false, out var raw, out _) ? raw : null;

        [Fact]
        public void EditarPropiedades_SavesToTheChosenConfigurationThenToAll()
        {
            using (var s = new Session(Rules, open: "Soporte.sldprt"))
            {
                var part = s.Model("Soporte.sldprt");
                Ui.Run(() => s.App.ClickCommand("EditProperties"), f =>
                {
                    var grid = (TableLayoutPanel)Ui.Find<Label>(f, "Tipo de Aprovisionamiento (BOM)").Parent;
                    // Cells are read as (column, row). Provisioning sits first, and Precio is
                    // shown under the label "Precio Base (€)".
                    Assert.Equal("Tipo de Aprovisionamiento (BOM)", grid.GetControlFromPosition(0, 0).Text);
                    Assert.Equal("Precio Base (€)", grid.GetControlFromPosition(1, 0).Text);
                    Assert.Equal("Precio Longitud (€)", grid.GetControlFromPosition(1, 4).Text);
                    // An assembly_text property gets no field on a part.
                    Assert.Null(Ui.Find<Label>(f, "Montaje"));
                    var material = Ui.ComboUnder(f, "Material");
                    // The choices start with an empty entry, followed by the options in the order
                    // the rules give them.
                    Assert.Equal(new[] { "", "Acero S275", "Aluminio", "Acero inoxidable" }, material.Items.Cast<string>());
                    // Acabado has no rule, yet it offers an empty entry, Sí and No.
                    Assert.Equal(new[] { "", "Sí", "No" }, Ui.ComboUnder(f, "Acabado").Items.Cast<string>());
                    // The configuration selector is the only combo box in drop-down-list style.
                    var config = Ui.All<ComboBox>(f).Single(c => c.DropDownStyle == ComboBoxStyle.DropDownList);
                    Assert.Equal("Largo", config.SelectedItem);
                    Assert.Equal("800", Ui.ComboUnder(f, "Longitud").Text);
                    config.SelectedItem = "Corto";
                    // Changing the configuration reloads the fields from that configuration, so
                    // Longitud goes from 800 to 300.
                    Assert.Equal("300", Ui.ComboUnder(f, "Longitud").Text);
                    material.Text = "Acero inoxidable";
                    Ui.Find<Button>(f, "Guardar").PerformClick();
                    return true;
                });
                // Without the checkbox, only the chosen configuration changes. Largo keeps its
                // empty Material and the document level keeps Aluminio.
                Assert.Equal("Acero inoxidable", Get(part.GetConfigurationByName("Corto").Properties, "Material"));
                Assert.Equal("", Get(part.GetConfigurationByName("Largo").Properties, "Material"));
                Assert.Equal("Aluminio", Get(part.DocumentProperties, "Material"));
                // The chosen configuration is also written at document level as
                // Configuracion_Corte.
                Assert.Equal("Corto", Get(part.DocumentProperties, "Configuracion_Corte"));
                Assert.Contains("[Config: Corto]", s.App.Messages.Last());
                Assert.Contains("Configuración de corte (DXF de chapa): Corto", s.App.Messages.Last());

                Ui.Run(() => s.App.ClickCommand("EditProperties"), f =>
                {
                    // On reopening, the configuration saved before is preselected.
                    Assert.Equal("Corto", Ui.All<ComboBox>(f).Single(c => c.DropDownStyle == ComboBoxStyle.DropDownList).SelectedItem);
                    Ui.ComboUnder(f, "Acabado").SelectedItem = "Sí";
                    // The single checkbox makes Guardar write the value to the document level and
                    // to every configuration, as the loop below checks.
                    Ui.All<CheckBox>(f).Single().Checked = true;
                    Ui.Find<Button>(f, "Guardar").PerformClick();
                    return true;
                });
                foreach (var cpm in new[] { part.DocumentProperties }.Concat(part.Configurations.Select(c => c.Properties)))
                    Assert.Equal("Sí", Get(cpm, "Acabado"));
                Assert.Contains("(Todas las configuraciones)", s.App.Messages.Last());
            }
        }

        [Fact]
        public void EditarPropiedades_StoresTheCutConfigurationOfASheetMetalPartOnly()
        {
            using (var s = new Session(Rules, open: "Chapa.sldprt"))
            {
                Ui.Run(() => s.App.ClickCommand("EditProperties"), f => { Ui.Find<Button>(f, "Guardar").PerformClick(); return true; });
                // A sheet-metal part stores its cut configuration, here the default one, even when
                // nothing was edited.
                Assert.Equal("Predeterminado", Get(s.Model("Chapa.sldprt").DocumentProperties, "Configuracion_Corte"));
                Assert.Contains("Configuración de corte (DXF de chapa): Predeterminado", s.App.Messages.Last());

                s.Open("Eje.sldprt");
                Ui.Run(() => s.App.ClickCommand("EditProperties"), f => { Ui.Find<Button>(f, "Guardar").PerformClick(); return true; });
                // A part that is not sheet metal gets no Configuracion_Corte, and the message
                // leaves out the cut line.
                Assert.Null(Get(s.Model("Eje.sldprt").DocumentProperties, "Configuracion_Corte"));
                Assert.DoesNotContain("Configuración de corte", s.App.Messages.Last());
            }
        }
    }
}
