/*
 * Checks add-in rules that run without a host by calling each rule by name through AddIn.Call,
 * first seeding stored settings with AddIn.Reset where a rule reads them. Covers which properties
 * ask for STEP, PDF or editable-drawing export, the licence URL derived from the backend URL, the
 * property-tab XML, the stored API key, the configured property list's round trip through the
 * current-user registry, and component name cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Rules that need no host: export decisions, URLs, templates, the stored key and the stored
    /// property list.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Wraps one property and value in a dictionary and casts the rule's result to bool.
        /// </summary>
        private static bool Wants(string rule, string prop, string value) =>
            (bool)AddIn.Call(rule, new Dictionary<string, string> { [prop] = value });

        [Fact]
        public void ExportListsAskWithAYesValueUnderTheirOwnKeys()
        {
            // Each export kind reads its own stored JSON array of property names.
            AddIn.Reset(new Dictionary<string, string>
            {
                ["StepProperties"] = "[\"Exportar_STEP\"]",
                ["PdfProperties"] = "[\"Plano_PDF\"]",
                ["DrawingEditProperties"] = "[\"Plano_Editable\"]"
            });
            // The name matches despite different case and surrounding spaces, and "Sí" counts as
            // yes.
            Assert.True(Wants("ShouldExportStep", " exportar_step ", "Sí"));
            // "No", "FALSE", "0" and blank all read as no even when the name matches.
            foreach (var no in new[] { "No", "FALSE", "0", "  " }) Assert.False(Wants("ShouldExportStep", "Exportar_STEP", no));
            Assert.False(Wants("ShouldExportStep", "Plano_PDF", "Sí"));
            // A value outside the no set, such as "x", asks for export.
            Assert.True(Wants("ShouldExportPdf", "Plano_PDF", "x"));
            Assert.False(Wants("ShouldExportPdf", "Plano_Editable", "Sí"));
            Assert.True(Wants("ShouldExportDrawingEdit", "Plano_Editable", "Yes"));
            Assert.False((bool)AddIn.Call("ShouldExportStep", new Dictionary<string, string>()));
        }

        [Fact]
        public void LicenceUrlIsDerivedFromTheBackendUrl()
        {
            // Spaces are trimmed and the last path segment is replaced, while an already complete
            // validation URL comes back unchanged.
            Assert.Equal("http://h/api/v1/licenses/validate", AddIn.Call("GetLicenseValidationUrl", " http://h/api/v1/sync-bom "));
            Assert.Equal("http://h/api/v1/licenses/validate", AddIn.Call("GetLicenseValidationUrl", "http://h/api/v1/licenses/validate"));
            Assert.Equal("http://h/api/licenses/validate", AddIn.Call("GetLicenseValidationUrl", "http://h/api/"));
            // Only the path of the result for an empty backend URL is asserted.
            Assert.EndsWith("/api/v1/licenses/validate", (string)AddIn.Call("GetLicenseValidationUrl", ""));
        }

        [Fact]
        public void PropertyTabLists_TipoFirstAndOnce_OptionsYesNoTextBoxAndEscapedNames()
        {
            var options = new Dictionary<string, List<string>>
            {
                ["tipo_aprovisionamiento"] = new List<string> { "Otro" },
                [" Color "] = new List<string> { "Rojo", " ", "A&B" },
                ["Vacía"] = new List<string>()
            };
            var xml = (string)AddIn.Call("GeneratePropertyTabXml", options,
                new List<string> { "color", "Soldado", "Cota<1>" }, new Dictionary<string, string> { ["Soldado"] = "YES_NO" });

            var controls = Regex.Matches(xml, "PropName=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            // The tipo_aprovisionamiento key comes first with this casing, " Color " and "color"
            // yield one control, and names are XML-escaped.
            Assert.Equal(new[] { "Tipo_Aprovisionamiento", "Color", "Vacía", "Soldado", "Cota&lt;1&gt;" }, controls);
            Assert.DoesNotContain("Otro", xml);
            Assert.Contains("<Item Label=\"A&amp;B\" PropValue=\"A&amp;B\" />", xml);
            // Exactly two "Sí" values are counted across the whole XML, so a yes/no item added
            // anywhere else breaks this.
            Assert.Equal(2, Regex.Matches(xml, "PropValue=\"Sí\"").Count);
            // A property with no options and no type becomes a global TextBox.
            Assert.Contains("<Control Label=\"Cota&lt;1&gt;\" PropName=\"Cota&lt;1&gt;\" ApplyTo=\"Global\" Type=\"TextBox\" />", xml);
        }

        [Fact]
        public void ApiKeyIsStoredProtectedAndAPlainValueReadsAsIs()
        {
            var stored = (string)AddIn.Call("ProtectApiKey", "clave-123");
            Assert.StartsWith("dpapi:", stored);
            Assert.DoesNotContain("clave-123", stored);
            Assert.Equal("clave-123", AddIn.Call("UnprotectApiKey", stored));
            // A value without the prefix is read back unchanged, and a prefixed value that fails
            // to decode reads as empty.
            Assert.Equal("clave-plana", AddIn.Call("UnprotectApiKey", "clave-plana"));
            Assert.Equal("", AddIn.Call("UnprotectApiKey", "dpapi:no-es-base64"));
            Assert.Equal("", AddIn.Call("ProtectApiKey", ""));
        }

        [Fact]
        public void ConfiguredPropertiesAreReadBackFromTheRegistry()
        {
            // Both ";" and "," separate entries, entries are trimmed, blanks dropped, and a
            // case-insensitive duplicate keeps the first spelling.
            AddIn.Reset(new Dictionary<string, string> { ["CadProperties"] = " Material; Acabado,,material ; ,Peso" });
            Assert.Equal(new[] { "Material", "Acabado", "Peso" }, (List<string>)AddIn.Call("GetConfiguredCadProperties"));

            AddIn.Call("SaveConfiguredCadProperties", new List<string> { "Color", " color", "" });
            // Reseeds from the value Save wrote under AddIn.SubKey, so the check goes through the
            // stored text; the test writes to the real current-user registry.
            AddIn.Reset(new Dictionary<string, string> { ["CadProperties"] = (string)Registry.CurrentUser.OpenSubKey(AddIn.SubKey).GetValue("CadProperties") ?? "" });
            Assert.Equal(new[] { "Color" }, (List<string>)AddIn.Call("GetConfiguredCadProperties"));
        }

        [Fact]
        public void ComponentNamesLoseOnlyANumericInstanceSuffix()
        {
            // "-12" is dropped as a numeric suffix along with everything from "@".
            Assert.Equal("Bracket", AddIn.Call("CleanComponentName", "Bracket-12@Asm"));
            Assert.Equal("Bracket-A", AddIn.Call("CleanComponentName", "Bracket-A"));
            // Names with nothing before "-" or "@" are kept whole, and whitespace alone becomes
            // empty.
            Assert.Equal("-3", AddIn.Call("CleanComponentName", "-3"));
            Assert.Equal("@x", AddIn.Call("CleanComponentName", "@x"));
            Assert.Equal("", AddIn.Call("CleanComponentName", "  "));
        }
    }
}
