/*
 * Tests the BOM export command and the add-in methods behind its licence check. The first test
 * drives the command from its buttons, with and without a stored key, and sees it stop at the
 * backend's refusal without any BOM reaching the backend's folder. The other tests call the
 * add-in's extraction and send methods by name, so the check is skipped. They then compare what
 * the backend kept with the extracted payload, field by field, or trace quantities and recursion
 * on assembly files written to a temporary folder, or read failures returned as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Enviar a Odoo: the command stops at the refused licence; the export behind the check and the
    /// rules it rests on.
    /// </summary>
    public class BomTests
    {
        /// <summary>
        /// Rule lists given to the session in the export test; each value is a JSON array text
        /// holding one property name.
        /// </summary>
        private static readonly Dictionary<string, string> ExportRules = new Dictionary<string, string>
        {
            ["StepProperties"] = "[\"Exportar_STEP\"]",
            ["PdfProperties"] = "[\"Plano_PDF\"]",
            ["DrawingEditProperties"] = "[\"Plano_Editable\"]"
        };

        /// <summary>
        /// Reads the private instance field msgbox_text by reflection; on a form type without that
        /// field the ?. gives null, and the recorded entry then ends after the title and newline.
        /// </summary>
        private static string BoxText(Form f) => (string)f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f);

        /// <summary>
        /// Returns a form handler that returns false when Ui.Find finds no OK button. Otherwise it
        /// records the title and message text, joined by a newline, in seen and returns what
        /// Ui.Post returns for that button.
        /// </summary>
        private static Func<Form, bool> Answer(List<string> seen) => f =>
        {
            var ok = Ui.Find<Button>(f, "OK");
            if (ok == null) return false;
            seen.Add(f.Text + "\n" + BoxText(f));
            return Ui.Post(ok);
        };

        /// <summary>
        /// The progress callback adds to progress only when a list is given. A null payload stays
        /// null, so callers can assert that no BOM was produced.
        /// </summary>
        private static JObject Extract(Session s, string file, List<string> progress = null)
        {
            var model = s.Open(file);
            var payload = AddIn.Call("ExtractBomFromActiveSolidWorks", s.App, model, (Action<string>)(m => progress?.Add(m)));
            return payload == null ? null : JObject.FromObject(payload);
        }

        /// <summary>
        /// SingleOrDefault gives null when no line has the part number and throws when two do, so
        /// every lookup also asserts that the part number is unique within that components list.
        /// </summary>
        private static JObject Line(JObject bom, string partNumber) =>
            (JObject)bom["components"].SingleOrDefault(c => (string)c["part_number"] == partNumber);

        [Fact]
        public void EnviarAOdoo_WarnsWithoutKeyAndStopsAtTheRefusedLicence()
        {
            using (var s = new Session(backend: true, open: "Ensamblaje.sldasm"))
            {
                var boxes = new List<string>();
                // With no key stored, exactly one box is expected, and it is the warning to
                // configure the API key.
                Ui.Run(() => s.App.ClickCommand("SyncBom"), Answer(boxes));
                Assert.Contains("configure primero la API Key", boxes.Single());

                // The key is written as plain text, without the dpapi: prefix that the Configurar
                // dialog stores, and the next click still goes on to the licence check.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AddIn.SubKey)) key.SetValue("ApiKey", "clave-demo");
                Ui.Run(() => s.App.ClickCommand("SyncBom"), Answer(boxes));
                // The backend's refusal message follows the fixed header and a blank line.
                Assert.Contains("NO ES POSIBLE EXPORTAR LA BOM DESDE SOLIDWORKS:\n\nLicencia no válida", boxes.Last());

                // Pressing "Guardar y Enviar a Odoo" in Editar Propiedades reaches the same
                // refusal. The three boxes are then the warning and two refusals.
                Ui.Run(() => s.App.ClickCommand("EditProperties"), f => Ui.Post(Ui.Find<Button>(f, "Guardar y Enviar a Odoo")), Answer(boxes));
                Assert.Equal(3, boxes.Count);
                Assert.Contains("NO ES POSIBLE EXPORTAR LA BOM", boxes.Last());
                // This holds whether or not the BOM folder exists, as long as it holds no file.
                Assert.False(Directory.Exists(s.BomFolder) && Directory.GetFiles(s.BomFolder).Any());
            }
        }

        [Fact]
        public void BehindTheCheck_TheAssemblyBomWithItsFilesReachesTheBackend()
        {
            using (var s = new Session(ExportRules, backend: true))
            {
                var bom = Extract(s, "Ensamblaje.sldasm");
                // This calls the sender directly with a key, skipping the licence check the
                // commands run first.
                var reply = (string)AddIn.Call("SendBomToBackendSync", bom.ToString(Formatting.None), s.Url, "clave-demo");

                Assert.StartsWith("✔ Sincronización exitosa con Odoo (HTTP 200)", reply);
                // The reply text is the header followed by the backend's JSON summary, which
                // starts at the first brace.
                var summary = JObject.Parse(reply.Substring(reply.IndexOf('{')));
                Assert.Equal("BAS-100", (string)summary["assembly_part_number"]);
                // Single() asserts that exactly one BOM was stored, and DeepEquals that the
                // backend kept the sent JSON unchanged.
                var kept = JObject.Parse(File.ReadAllText(Directory.GetFiles(s.BomFolder).Single()));
                Assert.True(JToken.DeepEquals(bom, kept));

                Assert.Equal("Bastidor soldado", (string)kept["assembly_description"]);
                Assert.Equal("Fabricar", (string)kept["tipo_aprovisionamiento"]);
                Assert.NotNull(kept["image_base64"]);
                Assert.Contains("Ensamblaje.slddrw", Decode(kept["pdf_base64"]));
                // The expected order and quantities are those of the top-level lines. The
                // sub-assembly SUB-200 is one line here, and its own lines sit in sub_boms.
                Assert.Equal(new[] { "DIN933-M8x20:3", "CH-010:1", "Soporte - Largo:2", "SOP-CORTO:1", "SUB-200:1" },
                    kept["components"].Select(c => $"{c["part_number"]}:{c["quantity"]}"));
                Assert.Equal("Comprar", (string)Line(kept, "DIN933-M8x20")["tipo_aprovisionamiento"]);
                Assert.Equal("Soporte de perfil", (string)Line(kept, "SOP-CORTO")["description"]);
                Assert.Equal("300", (string)Line(kept, "SOP-CORTO")["custom_properties"]["Longitud"]);

                var chapa = Line(kept, "CH-010");
                Assert.True((bool)chapa["is_sheet_metal"]);
                Assert.Equal("CH-010_despliegue.dxf", (string)chapa["dxf_filename"]);
                // Files exported by the host decode to text naming the document they came from, so
                // the decoded content shows each file's source.
                Assert.Contains("Chapa.sldprt", Decode(chapa["dxf_base64"]));
                var drawing = chapa["drawings"].Single();
                Assert.Equal("Chapa", (string)drawing["name"]);
                Assert.Contains("PDF\nDocumento: Chapa.slddrw", Decode(drawing["pdf_base64"]));
                Assert.StartsWith("DWG", Decode(drawing["dwg_base64"]));
                // The editable drawing travels as the drawing file's bytes unchanged, so it
                // decodes to the file's text exactly.
                Assert.Equal(File.ReadAllText(Path.Combine(Session.Root, "example", "models", "Chapa.slddrw")), Decode(drawing["slddrw_base64"]));
                // The purchased screw has no drawings entry; a missing key and a JSON null both
                // read as null here.
                Assert.Null(Line(kept, "DIN933-M8x20")["drawings"]);

                var sub = (JObject)kept["sub_boms"].Single();
                Assert.Equal("SUB-200", (string)sub["assembly_part_number"]);
                // Unlike the top-level BOM, the sub-BOM carries no image.
                Assert.Null(sub["image_base64"]);
                Assert.Equal(new[] { "EJE-020:1", "DIN933-M8x20:2" }, sub["components"].Select(c => $"{c["part_number"]}:{c["quantity"]}"));
                var eje = Line(sub, "EJE-020");
                Assert.Equal("EJE-020.step", (string)eje["step_filename"]);
                Assert.StartsWith("STEP\nDocumento: Eje.sldprt", Decode(eje["step_base64"]));
                Assert.Contains("Modelos: Eje.sldprt", Decode(eje["drawings"].Single()["pdf_base64"]));
                // Eje's drawing has a PDF but no DWG, while Chapa's drawing has both.
                Assert.Null(eje["drawings"].Single()["dwg_base64"]);

                // Reads the private static list _dxfFailures by reflection; after this extraction
                // it must hold exactly the two support lines, in this order.
                var failures = (List<string>)AddIn.Type.GetField("_dxfFailures", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                Assert.Equal(new[] { "Soporte - Largo", "SOP-CORTO" }, failures);
            }
        }

        [Fact]
        public void ASubAssemblyRepeatedCountsTwiceButIsWalkedOnce_AndASelfReferenceIsNotWalked()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // Ciclo lists itself once and Sub twice, and has a part number but no provisioning
            // type.
            File.WriteAllText(Path.Combine(dir, "Ciclo.sldasm"), "{\"properties\":{\"Numero_Parte\":\"CIC\"},\"components\":[{\"file\":\"Ciclo.sldasm\"},{\"file\":\"Sub.sldasm\"},{\"file\":\"Sub.sldasm\"}]}");
            // Sub has no part number, is marked Comprar, and lists the same part twice.
            File.WriteAllText(Path.Combine(dir, "Sub.sldasm"), "{\"properties\":{\"Tipo_Aprovisionamiento\":\"Comprar\"},\"components\":[{\"file\":\"Pieza.sldprt\"},{\"file\":\"Pieza.sldprt\"}]}");
            File.WriteAllText(Path.Combine(dir, "Pieza.sldprt"), "{}");
            using (var s = new Session())
            {
                // The assembly is loaded straight through the app with no progress callback.
                var bom = JObject.FromObject(AddIn.Call("ExtractBomFromActiveSolidWorks", s.App, s.App.Load(Path.Combine(dir, "Ciclo.sldasm")), null));
                // The self-reference becomes a line of quantity 1 with the default Fabricar and is
                // not walked. Sub counts 2, takes Comprar from its own properties, and falls back
                // to its file name without extension as part number.
                Assert.Equal(new[] { "CIC:1:Fabricar", "Sub:2:Comprar" }, bom["components"].Select(c => $"{c["part_number"]}:{c["quantity"]}:{c["tipo_aprovisionamiento"]}"));
                // Single() asserts that Sub is walked once although it appears twice.
                var sub = bom["sub_boms"].Single();
                Assert.Equal("Sub", (string)sub["assembly_part_number"]);
                // The two Pieza entries merge into one line of quantity 2, with the file name also
                // used as its description.
                Assert.Equal("Pieza:2:Pieza", $"{sub["components"].Single()["part_number"]}:{sub["components"].Single()["quantity"]}:{sub["components"].Single()["description"]}");
            }
        }

        [Fact]
        public void ErrorsComeBackAsTexts_AndAPartGivesNoBom()
        {
            using (var s = new Session(backend: true))
            {
                Func<string, string, string, string> send = (json, url, key) => (string)AddIn.Call("SendBomToBackendSync", json, url, key);
                // An empty key leads to the backend's 401. The returned text carries the backend's
                // body after the status line.
                Assert.StartsWith("✖ Error devuelto por FastAPI (HTTP 401):\n{\"detail\":", send("{\"components\":[]}", s.Url, ""));
                // A body that does not parse gives the backend's 422, with its detail passed
                // through.
                Assert.StartsWith("✖ Error devuelto por FastAPI (HTTP 422):\n{\"detail\":\"JSON de BOM no válido", send("{ no", s.Url, "k"));
                // Nothing answers on port 1, so the error text names the URL that was tried.
                Assert.StartsWith("✖ Error de conexión con backend (http://127.0.0.1:1/api/v1/sync-bom):", send("{}", "http://127.0.0.1:1/api/v1/sync-bom", "k"));

                // A path the backend does not route gives 404. Because the backend answers 405 to
                // anything but POST, this also shows the check posts.
                dynamic refused = AddIn.Call("ValidateLicenseSync", s.Url.Replace("sync-bom", "otro"), "k");
                Assert.Equal("Rechazado por el servidor (HTTP 404): Not Found", refused.Message);
                // dynamic lets the test read the result's Status and Valid members without naming
                // its type.
                dynamic unreachable = AddIn.Call("ValidateLicenseSync", "http://127.0.0.1:1/api/v1/sync-bom", "k");
                Assert.Equal("CONNECTION_ERROR", unreachable.Status);
                Assert.False(unreachable.Valid);

                // Extraction of a part gives no BOM.
                Assert.Null(Extract(s, "Eje.sldprt"));
            }
        }

        /// <summary>
        /// Converts a base64 field to UTF-8 text. A missing field throws, so it is only used on
        /// fields asserted to be present.
        /// </summary>
        private static string Decode(JToken base64) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)base64));
    }
}
