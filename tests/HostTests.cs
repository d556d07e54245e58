/*
 * Checks what the add-in does on load and whenever it ensures custom properties, both on document
 * open and through the Asegurar Propiedades command. The load test builds a bare host, adds the
 * obsolete tabs, empties the property folder and opens a part, and only then connects the add-in
 * by ConnectToSW. The other tests open models through a session with the Rules below. They read
 * each property manager for presence, value and type, and check that existing values are kept. The
 * last test runs the command against the backend and reads its summary message.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Load, document events and Asegurar Propiedades, through the host as the start joins it.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Tratamiento_Termico and Plano_PDF are yes/no, Montaje is assembly-only, and Material,
        /// having no type, is plain text.
        /// </summary>
        private static readonly Dictionary<string, string> Rules = new Dictionary<string, string>
        {
            ["CadProperties"] = "Material,Tratamiento_Termico,Montaje,Plano_PDF",
            ["CadPropertyTypes"] = "{\"Tratamiento_Termico\":\"yes_no\",\"Montaje\":\"assembly_text\",\"Plano_PDF\":\"yes_no\"}"
        };

        /// <summary>
        /// The type is read before the value, and the value is null when the property is missing.
        /// </summary>
        private static string Value(CustomPropertyManager cpm, string name, out int type)
        {
            type = cpm.GetType2(name);
            return cpm.Get4(name, false, out var raw, out _) ? raw : null;
        }

        [Fact]
        public void Load_RegistersCommands_RemovesObsoleteTabs_DeploysTemplates_EnsuresTheActiveDocument()
        {
            // Reads the private static ObsoleteTabNames by reflection. Each name is added for
            // document types 1 to 3, the same types the command group registers.
            var obsolete = (string[])AddIn.Type.GetField("ObsoleteTabNames", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            var app = new CadHost.HostApplication();
            foreach (int docType in new[] { 1, 2, 3 })
                foreach (var name in obsolete) app.CommandManager.AddCommandTab(docType, name);
            // Emptying the folder makes the count below hold only the templates the add-in
            // deploys.
            foreach (var f in Directory.GetFiles(app.PropertyFolder)) File.Delete(f);
            AddIn.Reset();
            int err = 0, warn = 0;
            // The part is opened before the add-in connects, so the last assertion shows that
            // connecting ensures the already active document.
            var part = (CadHost.HostModel)app.OpenDoc6(Path.Combine(Session.Root, "example", "models", "Eje.sldprt"), 1, 0, "", ref err, ref warn);

            ((Xarial.XCad.SolidWorks.SwAddInEx)System.Activator.CreateInstance(AddIn.Type)).ConnectToSW(app, 1);

            // Three tabs remain: the obsolete ones are gone, and one tab is left per document
            // type.
            Assert.Equal(3, app.CommandManager.Tabs.Count);
            // The commands appear in the order of the command enum's members.
            Assert.All(app.CommandManager.Tabs, t => Assert.Equal(new[] { "SyncBom", "EditProperties", "EnsureProperties", "Configurar" }, t.Commands.Select(c => c.Name)));
            Assert.DoesNotContain(app.CommandManager.Tabs, t => obsolete.Contains(t.Name));
            var templates = Directory.GetFiles(app.PropertyFolder).Select(Path.GetFileName).ToList();
            Assert.Equal(4, templates.Count);
            Assert.Contains("default.prtprp", templates);
            Assert.Contains("default.asmprp", templates);
            Assert.Contains("Tipo_Aprovisionamiento", File.ReadAllText(Path.Combine(app.PropertyFolder, "default.prtprp")));
            // Tipo_Aprovisionamiento is added with an empty value even though no session rules are
            // set here.
            Assert.Equal("", Value(part.DocumentProperties, "Tipo_Aprovisionamiento", out _));
        }

        [Fact]
        public void OpeningDocuments_EnsuresConfiguredPropertiesEverywhere()
        {
            using (var s = new Session(Rules))
            {
                var part = s.Open("Soporte.sldprt");
                // Checks the document level and every configuration.
                foreach (var cpm in new[] { part.DocumentProperties }.Concat(part.Configurations.Select(c => c.Properties)))
                {
                    Assert.Equal("", Value(cpm, "Tipo_Aprovisionamiento", out _));
                    Assert.NotNull(Value(cpm, "Material", out var textType));
                    Assert.Equal((int)swCustomInfoType_e.swCustomInfoText, textType);
                    Assert.Equal("No", Value(cpm, "Tratamiento_Termico", out var yesNoType));
                    Assert.Equal((int)swCustomInfoType_e.swCustomInfoYesOrNo, yesNoType);
                    // The assembly-only Montaje is not added to a part.
                    Assert.Null(Value(cpm, "Montaje", out _));
                }

                var asm = s.Open("Ensamblaje.sldasm");
                // An assembly does get Montaje.
                Assert.Equal("", Value(asm.DocumentProperties, "Montaje", out _));
                // Opening the assembly also ensures its components, down to configuration level.
                Assert.Equal("", Value(s.Model("Eje.sldprt").Configurations[0].Properties, "Material", out _));
                Assert.Equal("No", Value(s.Model("Tornillo.sldprt").DocumentProperties, "Tratamiento_Termico", out _));
                Assert.Null(Value(s.Model("Tornillo.sldprt").DocumentProperties, "Montaje", out _));
                // Motor.sldprt is expected to lack Material after the assembly opens.
                Assert.Null(Value(s.Model("Motor.sldprt").DocumentProperties, "Material", out _));
            }
        }

        [Fact]
        public void EnsuringKeepsValuesAndTurnsATextYesIntoAYesNoProperty()
        {
            using (var s = new Session(Rules))
            {
                s.Open("Ensamblaje.sldasm");
                // An existing value is kept rather than reset to empty.
                Assert.Equal("Comprar", Value(s.Model("Tornillo.sldprt").DocumentProperties, "Tipo_Aprovisionamiento", out _));
                var chapa = s.Model("Chapa.sldprt").DocumentProperties;
                Assert.Equal("Acero S275", Value(chapa, "Material", out _));
                // A text value Yes is kept, but its type becomes yes/no. The configuration level,
                // which had no value, gets No.
                Assert.Equal("Yes", Value(chapa, "Plano_PDF", out var type));
                Assert.Equal((int)swCustomInfoType_e.swCustomInfoYesOrNo, type);
                Assert.Equal("No", Value(s.Model("Chapa.sldprt").Configurations[0].Properties, "Plano_PDF", out _));
            }
        }

        [Fact]
        public void AsegurarPropiedades_RefreshesRulesFromTheBackendAndSummarises()
        {
            using (var s = new Session(backend: true, open: "Ensamblaje.sldasm"))
            {
                // A plain key is enough for the command to proceed to the licence request.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AddIn.SubKey)) key.SetValue("ApiKey", "clave-demo");
                Assert.True(s.App.ClickCommand("EnsureProperties"));

                var msg = s.App.Messages.Last();
                Assert.Contains("en Ensamblaje 'Ensamblaje.sldasm'", msg);
                // Material's choices and Tratamiento_Termico's type here come from the backend's
                // rule file, since the session has no rules of its own.
                Assert.Contains("• Material (Lista: Acero S275, Acero inoxidable, Aluminio)", msg);
                Assert.Contains("• Tratamiento_Termico (Desplegable: Sí/No)", msg);
                Assert.Contains(s.App.PropertyFolder, msg);
                // A refused licence does not stop the command; the refusal is shown as a notice in
                // the summary.
                Assert.Contains("Aviso de licencia: Licencia no válida", msg);
                Assert.Contains("Componentes únicos del ensamblaje asegurados: 5", msg);
                // Acabado, absent from this session's rules, has been added from the backend's
                // rules.
                Assert.Equal("", Value(s.Model("Eje.sldprt").DocumentProperties, "Acabado", out _));
            }
        }
    }
}
