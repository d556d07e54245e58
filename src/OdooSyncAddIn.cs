/*
 * Implements a SolidWorks add-in that makes sure configured custom properties exist on open
 * documents and writes custom property tab templates built from those settings. Settings live
 * under a per-user registry key and are cached in static fields that are loaded lazily and guarded
 * by one lock. On connect the add-in registers its command group, removes old command tabs and
 * hooks document events. It then writes the templates from the cached settings and starts a
 * background task. That task validates the stored API key with the backend, saves the returned
 * property settings and rewrites the templates. Document events and the active document at connect
 * time are all routed through EnsurePropertiesOnModel, plus EnsurePropertiesInAssembly for
 * assemblies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xarial.XCad;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.Documents;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.UI.Commands;

namespace Cad2OdooAddIn
{
    [ComVisible(true)]
    [Guid("A1B2C3D4-E5F6-4718-98A7-B8C9D0E1F2A3")]
    [Title("CAD2Odoo Sync")]
    [Description("Sincronizador de estructuras BOM y piezas entre SolidWorks y Odoo ERP")]
    [Icon(typeof(AddInResources), nameof(AddInResources.sc8_main))]
    public partial class OdooSyncAddIn : SwAddInEx
    {
        /// <summary>
        /// SolidWorks document-type codes, compared with IModelDoc2.GetType() and passed as
        /// document types to the command manager when tabs are looked up.
        /// </summary>
        private const int swDocPART = 1;
        private const int swDocASSEMBLY = 2;
        private const int swDocDRAWING = 3;

        /// <summary>
        /// Name of the custom property that always gets a fixed Fabricar/Comprar list control and
        /// is ensured on every model before any configured property.
        /// </summary>
        private const string PropTipoAprovisionamiento = "Tipo_Aprovisionamiento";
        private const string PropConfiguracionCorte = "Configuracion_Corte";
        private const int swCustomInfoText = 30;
        private const int swCustomPropertyOnlyIfNew = 2;

        /// <summary>
        /// Every setting below is a named value under this key in HKEY_CURRENT_USER, so each
        /// Windows user has separate settings.
        /// </summary>
        private const string RegistrySubKey = @"Software\CAD2Odoo";
        private const string RegKeyApiKey = "ApiKey";
        private const string RegKeyBackendUrl = "BackendUrl";
        private const string RegKeyCadProperties = "CadProperties";
        private const string RegKeyCadPropertiesOptions = "CadPropertiesOptions";
        private const string RegKeyCadPropertyTypes = "CadPropertyTypes";
        /// <summary>
        /// Returned when the BackendUrl value is missing or the registry read throws.
        /// </summary>
        private const string DefaultBackendUrl = "https://backend.example/api/v1/sync-bom";
        /// <summary>
        /// Marks a stored API key as DPAPI-protected Base64; stored values without it are read back
        /// unchanged as plain text.
        /// </summary>
        private const string DpapiPrefix = "dpapi:";

        private const string RegKeyStepProperties = "StepProperties";
        /// <summary>
        /// Stays null until the first get or save; after that it holds the list that
        /// GetStepProperties hands out directly.
        /// </summary>
        private static List<string> _stepProperties;

        private const string RegKeyPdfProperties = "PdfProperties";
        private static List<string> _pdfProperties;

        private const string RegKeyDrawingEditProperties = "DrawingEditProperties";
        private static List<string> _drawingEditProperties;

        /// <summary>
        /// Held by every getter and setter of the six configuration caches, because OnConnect's
        /// background task saves into them while document events read them.
        /// </summary>
        private static readonly object _propsLock = new object();
        /// <summary>
        /// An empty list also means "not loaded": the getter rereads the registry on every call
        /// while it stays empty.
        /// </summary>
        private static List<string> _tenantCadProperties = new List<string>();
        /// <summary>
        /// The case-insensitive comparer makes keys that differ only in case share one entry, so a
        /// later key overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, List<string>> _tenantCadPropertiesOptions = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _tenantCadPropertyTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Removed from the part, assembly and drawing command areas on connect; six names across
        /// three document types.
        /// </summary>
        private static readonly string[] ObsoleteTabNames = new[]
        {
            "Cad2Odoo Sync",
            "DALNENOR ERP Sync",
            "Sincronizador ERP",
            "OdooSync",
            "DALNENOR",
            "Sincronizar BOM a Odoo"
        };

        /// <summary>
        /// Encrypts the key with DPAPI for the current Windows user and tags it with DpapiPrefix so
        /// UnprotectApiKey knows to decrypt it.
        /// </summary>
        private static string ProtectApiKey(string plain)
        {
            if (string.IsNullOrEmpty(plain))
            {
                return string.Empty;
            }

            try
            {
                var encrypted = ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(plain),
                    null,
                    DataProtectionScope.CurrentUser);
                // Result looks like the prefix followed by Base64 of the ciphertext; only the same
                // user on the same machine can decrypt it under CurrentUser scope.
                return DpapiPrefix + Convert.ToBase64String(encrypted);
            }
            catch
            {
                // If DPAPI throws, the untagged input is returned, and UnprotectApiKey later
                // passes such values through unchanged.
                return plain;
            }
        }

        /// <summary>
        /// Reverses ProtectApiKey: untagged values are returned as stored, and tagged values are
        /// Base64-decoded and then decrypted.
        /// </summary>
        private static string UnprotectApiKey(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                return string.Empty;
            }

            if (!stored.StartsWith(DpapiPrefix, StringComparison.Ordinal))
            {
                return stored;
            }

            try
            {
                // The prefix is stripped before decoding, so "dpapi:QUJD" decodes the text "QUJD"
                // only.
                var cipher = Convert.FromBase64String(stored.Substring(DpapiPrefix.Length));
                var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(plain);
            }
            catch
            {
                // Bad Base64, or data protected under another user, ends here and yields an empty
                // key, so callers treat the add-in as having no key.
                return string.Empty;
            }
        }

        private static string GetStoredApiKey()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                {
                    // The stored text is trimmed before the prefix check; a missing subkey or
                    // value gives an empty string.
                    return UnprotectApiKey(key?.GetValue(RegKeyApiKey, string.Empty)?.ToString()?.Trim() ?? string.Empty);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetStoredBackendUrl()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                {
                    // The default applies only when the key or the value is absent; an existing
                    // empty value comes back as an empty string.
                    return key?.GetValue(RegKeyBackendUrl, DefaultBackendUrl)?.ToString()?.Trim() ?? DefaultBackendUrl;
                }
            }
            catch
            {
                return DefaultBackendUrl;
            }
        }

        /// <summary>
        /// Loads the comma- or semicolon-separated property list from the registry on first use, or
        /// while the cache is empty, and returns a copy.
        /// </summary>
        private static List<string> GetConfiguredCadProperties()
        {
            lock (_propsLock)
            {
                if (_tenantCadProperties.Count == 0)
                {
                    try
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                        {
                            if (key != null)
                            {
                                var val = key.GetValue(RegKeyCadProperties) as string;
                                if (!string.IsNullOrWhiteSpace(val))
                                {
                                    // Example: "Color; Peso,,color" yields ["Color", "Peso"]; the
                                    // empty entry is removed and "color" is dropped as a
                                    // case-insensitive duplicate.
                                    var parts = val.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (var p in parts)
                                    {
                                        var trimmed = p.Trim();
                                        if (!string.IsNullOrEmpty(trimmed) && !_tenantCadProperties.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                                        {
                                            _tenantCadProperties.Add(trimmed);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
                // Callers get a copy, so changing the returned list leaves the cache untouched.
                return new List<string>(_tenantCadProperties);
            }
        }

        /// <summary>
        /// Replaces the cached list outright, unlike the options and types savers, which merge into
        /// their caches.
        /// </summary>
        private static void SaveConfiguredCadProperties(List<string> props)
        {
            if (props == null) return;
            lock (_propsLock)
            {
                // Example: [" A ", "", "a", "B"] becomes ["A", "B"]; blanks are removed, names
                // trimmed, and the first spelling of each case-insensitive duplicate is kept.
                _tenantCadProperties = props.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                    {
                        if (key != null)
                        {
                            // Written comma-joined, which is the format the getter splits; an
                            // empty list is stored as an empty string and stays empty after a
                            // reload.
                            key.SetValue(RegKeyCadProperties, string.Join(",", _tenantCadProperties));
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Loads the property-to-allowed-values map from registry JSON while the cache is empty,
        /// and always makes sure the result holds the Tipo_Aprovisionamiento entry.
        /// </summary>
        private static Dictionary<string, List<string>> GetConfiguredCadPropertiesOptions()
        {
            lock (_propsLock)
            {
                if (_tenantCadPropertiesOptions.Count == 0)
                {
                    try
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                        {
                            if (key != null)
                            {
                                var val = key.GetValue(RegKeyCadPropertiesOptions) as string;
                                if (!string.IsNullOrWhiteSpace(val))
                                {
                                    // A JSON parse error is caught by the surrounding catch, and
                                    // the cache keeps whatever entries were copied before the
                                    // failure.
                                    var map = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(val);
                                    if (map != null)
                                    {
                                        foreach (var kv in map)
                                        {
                                            _tenantCadPropertiesOptions[kv.Key] = kv.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Added after loading, so a registry value that defines the key keeps its own
                // list, and a missing or unreadable value still yields Fabricar/Comprar.
                if (!_tenantCadPropertiesOptions.ContainsKey(PropTipoAprovisionamiento))
                {
                    _tenantCadPropertiesOptions[PropTipoAprovisionamiento] = new List<string> { "Fabricar", "Comprar" };
                }

                // The dictionary is new and case-insensitive, but its value lists are the same
                // instances held in the cache.
                return new Dictionary<string, List<string>>(_tenantCadPropertiesOptions, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Merges the incoming entries into the cache, so keys not sent are kept, then writes the
        /// whole cache back as JSON.
        /// </summary>
        private static void SaveConfiguredCadPropertiesOptions(Dictionary<string, List<string>> options)
        {
            if (options == null) return;
            lock (_propsLock)
            {
                foreach (var kv in options)
                {
                    // An incoming key replaces the existing list for that key, matched without
                    // regard to case; a null list is stored as null.
                    _tenantCadPropertiesOptions[kv.Key] = kv.Value;
                }

                if (!_tenantCadPropertiesOptions.ContainsKey(PropTipoAprovisionamiento))
                {
                    _tenantCadPropertiesOptions[PropTipoAprovisionamiento] = new List<string> { "Fabricar", "Comprar" };
                }

                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                    {
                        if (key != null)
                        {
                            key.SetValue(RegKeyCadPropertiesOptions, JsonConvert.SerializeObject(_tenantCadPropertiesOptions));
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Same lazy registry-JSON load as the options map; values are type names such as "yes_no"
        /// or "assembly_text", compared elsewhere without regard to case.
        /// </summary>
        private static Dictionary<string, string> GetConfiguredCadPropertyTypes()
        {
            lock (_propsLock)
            {
                if (_tenantCadPropertyTypes.Count == 0)
                {
                    try
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                        {
                            if (key != null)
                            {
                                var val = key.GetValue(RegKeyCadPropertyTypes) as string;
                                if (!string.IsNullOrWhiteSpace(val))
                                {
                                    var map = JsonConvert.DeserializeObject<Dictionary<string, string>>(val);
                                    if (map != null)
                                    {
                                        foreach (var kv in map)
                                        {
                                            _tenantCadPropertyTypes[kv.Key] = kv.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
                // A copy is returned so the caller can't change the shared cache.
                return new Dictionary<string, string>(_tenantCadPropertyTypes, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Merges the incoming types into the cache instead of replacing it, then saves the whole
        /// cache as JSON.
        /// </summary>
        private static void SaveConfiguredCadPropertyTypes(Dictionary<string, string> types)
        {
            if (types == null) return;
            lock (_propsLock)
            {
                foreach (var kv in types)
                {
                    _tenantCadPropertyTypes[kv.Key] = kv.Value;
                }
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                    {
                        if (key != null)
                        {
                            key.SetValue(RegKeyCadPropertyTypes, JsonConvert.SerializeObject(_tenantCadPropertyTypes));
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Stores the caller's list instance as the cache; a null list is serialised as JSON null,
        /// which GetStepProperties later turns into an empty list.
        /// </summary>
        private static void SaveStepProperties(List<string> props)
        {
            lock (_propsLock)
            {
                _stepProperties = props;
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                    {
                        key?.SetValue(RegKeyStepProperties, JsonConvert.SerializeObject(props));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Loads the STEP trigger property names once from registry JSON; any failure leaves an
        /// empty list, so ShouldExportStep returns false.
        /// </summary>
        private static List<string> GetStepProperties()
        {
            lock (_propsLock)
            {
                if (_stepProperties == null)
                {
                    try
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                        {
                            var val = key?.GetValue(RegKeyStepProperties) as string;
                            _stepProperties = string.IsNullOrWhiteSpace(val)
                                ? new List<string>()
                                : JsonConvert.DeserializeObject<List<string>>(val) ?? new List<string>();
                        }
                    }
                    catch
                    {
                        _stepProperties = new List<string>();
                    }
                }
                // Returns the cached instance itself, not a copy, so a caller that changes it
                // changes what later calls see.
                return _stepProperties;
            }
        }

        /// <summary>
        /// Returns true when any configured trigger property is present in customProps with a value
        /// that counts as yes.
        /// </summary>
        private static bool ShouldExportStep(Dictionary<string, string> customProps)
        {
            if (customProps == null || customProps.Count == 0)
                return false;

            // With no trigger properties configured, the loops never run and the result is false.
            var requiredProps = GetStepProperties();
            foreach (var reqProp in requiredProps)
            {
                foreach (var kv in customProps)
                {
                    // Both names are trimmed and compared without regard to case, so a key "
                    // exportar_step " matches a configured "Exportar_STEP".
                    if (string.Equals(kv.Key.Trim(), reqProp.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Example values: "Sí" or "1" give true, while "", "no", "FALSE" and "0"
                        // are skipped; "00" still gives true because only the exact text "0" is
                        // excluded.
                        var val = (kv.Value ?? string.Empty).Trim();
                        // Export if non-empty and not explicitly "No", "false", or "0"
                        if (val.Length > 0 &&
                            !val.Equals("No", StringComparison.OrdinalIgnoreCase) &&
                            !val.Equals("false", StringComparison.OrdinalIgnoreCase) &&
                            val != "0")
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same storage contract as SaveStepProperties, but for the PDF trigger list under its own
        /// registry value.
        /// </summary>
        private static void SavePdfProperties(List<string> props)
        {
            lock (_propsLock)
            {
                _pdfProperties = props;
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                    {
                        key?.SetValue(RegKeyPdfProperties, JsonConvert.SerializeObject(props));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Lazy one-time load of the PDF trigger names; it also returns the live cached list.
        /// </summary>
        private static List<string> GetPdfProperties()
        {
            lock (_propsLock)
            {
                if (_pdfProperties == null)
                {
                    try
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                        {
                            var val = key?.GetValue(RegKeyPdfProperties) as string;
                            _pdfProperties = string.IsNullOrWhiteSpace(val)
                                ? new List<string>()
                                : JsonConvert.DeserializeObject<List<string>>(val) ?? new List<string>();
                        }
                    }
                    catch
                    {
                        _pdfProperties = new List<string>();
                    }
                }
                return _pdfProperties;
            }
        }

        /// <summary>
        /// Applies the same yes-value test as ShouldExportStep, using the PDF trigger list instead.
        /// </summary>
        private static bool ShouldExportPdf(Dictionary<string, string> customProps)
        {
            if (customProps == null || customProps.Count == 0)
                return false;

            var requiredProps = GetPdfProperties();
            foreach (var reqProp in requiredProps)
            {
                foreach (var kv in customProps)
                {
                    if (string.Equals(kv.Key.Trim(), reqProp.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        var val = (kv.Value ?? string.Empty).Trim();
                        if (val.Length > 0 &&
                            !val.Equals("No", StringComparison.OrdinalIgnoreCase) &&
                            !val.Equals("false", StringComparison.OrdinalIgnoreCase) &&
                            val != "0")
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same storage contract as SaveStepProperties, for the drawing-edit trigger list.
        /// </summary>
        private static void SaveDrawingEditProperties(List<string> props)
        {
            lock (_propsLock)
            {
                _drawingEditProperties = props;
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                    {
                        key?.SetValue(RegKeyDrawingEditProperties, JsonConvert.SerializeObject(props));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Lazy one-time load of the drawing-edit trigger names; errors give an empty list.
        /// </summary>
        private static List<string> GetDrawingEditProperties()
        {
            lock (_propsLock)
            {
                if (_drawingEditProperties == null)
                {
                    try
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                        {
                            var val = key?.GetValue(RegKeyDrawingEditProperties) as string;
                            _drawingEditProperties = string.IsNullOrWhiteSpace(val)
                                ? new List<string>()
                                : JsonConvert.DeserializeObject<List<string>>(val) ?? new List<string>();
                        }
                    }
                    catch
                    {
                        _drawingEditProperties = new List<string>();
                    }
                }
                return _drawingEditProperties;
            }
        }

        /// <summary>
        /// Applies the same yes-value test as ShouldExportStep, using the drawing-edit trigger
        /// list.
        /// </summary>
        private static bool ShouldExportDrawingEdit(Dictionary<string, string> customProps)
        {
            if (customProps == null || customProps.Count == 0)
                return false;

            var requiredProps = GetDrawingEditProperties();
            foreach (var reqProp in requiredProps)
            {
                foreach (var kv in customProps)
                {
                    if (string.Equals(kv.Key.Trim(), reqProp.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        var val = (kv.Value ?? string.Empty).Trim();
                        if (val.Length > 0 &&
                            !val.Equals("No", StringComparison.OrdinalIgnoreCase) &&
                            !val.Equals("false", StringComparison.OrdinalIgnoreCase) &&
                            val != "0")
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for a folder in two stages: first a configured folder in the SolidWorks user
        /// registry, then a language folder under ProgramData. It returns null if neither stage
        /// finds an existing directory.
        /// </summary>
        private static string GetSolidWorksCustomPropertyFolder()
        {
            // 1) Determine installed SolidWorks versions and their ExtReferences "Custom Property Folders"
            try
            {
                using (var swKey = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks"))
                {
                    if (swKey != null)
                    {
                        // Version subkeys are sorted descending by name as plain strings, and the
                        // first one whose configured folder exists on disk wins.
                        foreach (var version in swKey.GetSubKeyNames()
                            .Where(n => n.StartsWith("SOLIDWORKS", StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(n => n)) // Newest first
                        {
                            using (var extRefKey = swKey.OpenSubKey(version + @"\ExtReferences"))
                            {
                                if (extRefKey != null)
                                {
                                    var customFolder = extRefKey.GetValue("Custom Property Folders") as string;
                                    // A configured path that no longer exists is skipped, and the
                                    // search moves on to the next version instead of failing.
                                    if (!string.IsNullOrWhiteSpace(customFolder) && Directory.Exists(customFolder))
                                    {
                                        return customFolder;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // 2) Fallback to default ProgramData location
            try
            {
                var swRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolidWorks");
                if (Directory.Exists(swRoot))
                {
                    // Version folders are sorted descending by name, the same way as the registry
                    // search.
                    var versionFolders = Directory.GetDirectories(swRoot, "SOLIDWORKS*")
                                                  .OrderByDescending(d => d)
                                                  .ToArray();

                    foreach (var vPath in versionFolders)
                    {
                        var langRoot = Path.Combine(vPath, "lang");
                        if (Directory.Exists(langRoot))
                        {
                            // Spanish is preferred, then English, then any language subfolder; a
                            // version whose lang folder is empty falls through to the next
                            // version.
                            var esPath = Path.Combine(langRoot, "spanish");
                            if (Directory.Exists(esPath))
                            {
                                return esPath;
                            }

                            var enPath = Path.Combine(langRoot, "english");
                            if (Directory.Exists(enPath))
                            {
                                return enPath;
                            }

                            // The pick is the first entry in whatever order GetDirectories
                            // returns.
                            var subFolders = Directory.GetDirectories(langRoot);
                            if (subFolders.Length > 0)
                            {
                                return subFolders[0];
                            }
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Escapes the five XML special characters so property names and values can be placed
        /// inside attribute values; null becomes an empty string.
        /// </summary>
        private static string EscapeXml(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return string.Empty;
            }
            // The ampersand is replaced first, otherwise the "&" in "&lt;" from a later step would
            // be escaped again into "&amp;lt;".
            return val.Replace("&", "&amp;")
                      .Replace("<", "&lt;")
                      .Replace(">", "&gt;")
                      .Replace("\"", "&quot;")
                      .Replace("'", "&apos;");
        }

        /// <summary>
        /// Builds one property-tab XML sheet in three steps: the fixed Tipo_Aprovisionamiento list,
        /// then a list control per options-map entry, then a yes/no list or text box for each
        /// remaining CAD property.
        /// </summary>
        private static string GeneratePropertyTabXml(
            Dictionary<string, List<string>> optionsMap,
            List<string> cadProperties,
            Dictionary<string, string> propTypes)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<CPSheet AppVersion=\"34\">");
            sb.AppendLine("  <GroupBox Label=\"CAD2Odoo - Fabricación y Reglas\" DefaultState=\"Expanded\">");

            // This control's items are fixed; any Tipo_Aprovisionamiento values in optionsMap are
            // ignored, because the name is already in the processed set.
            sb.AppendLine($"    <Control Label=\"Tipo de Aprovisionamiento\" PropName=\"{PropTipoAprovisionamiento}\" ApplyTo=\"Global\" Type=\"List\">");
            sb.AppendLine("      <Item Label=\"Fabricar\" PropValue=\"Fabricar\" />");
            sb.AppendLine("      <Item Label=\"Comprar\" PropValue=\"Comprar\" />");
            sb.AppendLine("    </Control>");

            // Records emitted property names without regard to case, so each property gets exactly
            // one control and options-map entries win over cadProperties.
            var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { PropTipoAprovisionamiento };

            foreach (var kv in optionsMap)
            {
                var name = kv.Key.Trim();
                // The key is trimmed before the duplicate check, so " Color " and "color" produce
                // a single control.
                if (processed.Contains(name) || string.IsNullOrEmpty(name))
                    continue;
                processed.Add(name);

                // An entry with a null or empty value list still gets a Sí/No list.
                var vals = (kv.Value != null && kv.Value.Count > 0) ? kv.Value : new List<string> { "Sí", "No" };
                sb.AppendLine($"    <Control Label=\"{EscapeXml(name)}\" PropName=\"{EscapeXml(name)}\" ApplyTo=\"Global\" Type=\"List\">");
                foreach (var v in vals)
                {
                    // Blank values are skipped and the rest are trimmed; repeated values are not
                    // removed, so each one becomes its own item.
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        var valTrim = EscapeXml(v.Trim());
                        sb.AppendLine($"      <Item Label=\"{valTrim}\" PropValue=\"{valTrim}\" />");
                    }
                }
                sb.AppendLine("    </Control>");
            }

            // Names here are not trimmed; the registry loader and the saver already trim them
            // before they reach this loop.
            foreach (var name in cadProperties)
            {
                if (processed.Contains(name) || string.IsNullOrEmpty(name))
                    continue;
                processed.Add(name);

                // A yes_no type gets Sí/No items. Any other type gets a text box, so any value can
                // be typed.
                if (propTypes.TryGetValue(name, out var type) && string.Equals(type, "yes_no", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: types {"Soldado": "yes_no"} with no options entry for Soldado gives
                    // a list control with Sí and No items.
                    sb.AppendLine($"    <Control Label=\"{EscapeXml(name)}\" PropName=\"{EscapeXml(name)}\" ApplyTo=\"Global\" Type=\"List\">");
                    var yesVal = EscapeXml("Sí");
                    var noVal = EscapeXml("No");
                    sb.AppendLine($"      <Item Label=\"{yesVal}\" PropValue=\"{yesVal}\" />");
                    sb.AppendLine($"      <Item Label=\"{noVal}\" PropValue=\"{noVal}\" />");
                    sb.AppendLine("    </Control>");
                }
                else
                {
                    // Properties with no type, or any type other than yes_no, including
                    // assembly_text, become free-text boxes.
                    sb.AppendLine($"    <Control Label=\"{EscapeXml(name)}\" PropName=\"{EscapeXml(name)}\" ApplyTo=\"Global\" Type=\"TextBox\" />");
                }
            }

            sb.AppendLine("  </GroupBox>");
            sb.AppendLine("</CPSheet>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the generated sheet to the located folder and returns that folder, or null when
        /// no folder is found or any step throws.
        /// </summary>
        private static string DeployPropertyTabTemplates()
        {
            try
            {
                var folder = GetSolidWorksCustomPropertyFolder();
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    return null;
                }

                // Each getter takes the lock on its own, so the three reads are not one atomic
                // snapshot if the background task saves in between.
                var options = GetConfiguredCadPropertiesOptions();
                var props = GetConfiguredCadProperties();
                var types = GetConfiguredCadPropertyTypes();

                var xml = GeneratePropertyTabXml(options, props, types);

                // The same XML goes to the default part and assembly files and to two add-in-named
                // copies, replacing whatever those files held.
                var defPrt = Path.Combine(folder, "default.prtprp");
                var defAsm = Path.Combine(folder, "default.asmprp");
                var cadPrt = Path.Combine(folder, "cad2odoo_part.prtprp");
                var cadAsm = Path.Combine(folder, "cad2odoo_assembly.asmprp");

                // If a later write throws, the files already written stay on disk and the method
                // returns null.
                File.WriteAllText(defPrt, xml, Encoding.UTF8);
                File.WriteAllText(defAsm, xml, Encoding.UTF8);
                File.WriteAllText(cadPrt, xml, Encoding.UTF8);
                File.WriteAllText(cadAsm, xml, Encoding.UTF8);

                return folder;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes command tabs whose names are listed in ObsoleteTabNames from each document type;
        /// any exception ends the sweep silently.
        /// </summary>
        private void RemoveObsoleteCommandTabs()
        {
            try
            {
                var cmdMgr = CommandManager?.CmdMgr;
                if (cmdMgr == null)
                {
                    return;
                }

                // Tabs are looked up per document type, so each type is swept separately.
                int[] docTypes = new[] { swDocPART, swDocASSEMBLY, swDocDRAWING };

                foreach (int docType in docTypes)
                {
                    foreach (var tabName in ObsoleteTabNames)
                    {
                        // Repeats removal while a tab with that name is still found, which covers
                        // several tabs sharing a name, capped at five per name and type.
                        for (int i = 0; i < 5; i++)
                        {
                            var existingTab = cmdMgr.GetCommandTab(docType, tabName);
                            if (existingTab == null)
                            {
                                break;
                            }
                            cmdMgr.RemoveCommandTab(existingTab);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Startup sequence: register commands, sweep old tabs, hook document events, write
        /// templates from cached settings, refresh settings in the background, then handle the
        /// document already active.
        /// </summary>
        public override void OnConnect()
        {
            // Command clicks for the OdooCommands_e group are all routed to OnCommandClick.
            var cmdGroup = CommandManager.AddCommandGroup<OdooCommands_e>();
            cmdGroup.CommandClick += OnCommandClick;

            // Runs after the new command group is added, so the sweep only affects tabs with the
            // listed names.
            RemoveObsoleteCommandTabs();

            // Activation, creation and opening all lead to EnsureDocumentProperties for the
            // document concerned.
            Application.Documents.DocumentActivated += OnDocumentActivated;
            Application.Documents.NewDocumentCreated += OnDocumentEvent;
            Application.Documents.DocumentOpened += OnDocumentEvent;

            EnsureAddInIconRegistered();

            var props = GetConfiguredCadProperties();
            var typesMap = GetConfiguredCadPropertyTypes();
            // Runs synchronously with whatever the registry already holds, so the templates exist
            // before the backend answers, or when it is unreachable.
            DeployPropertyTabTemplates();

            // Runs without being awaited, and all its exceptions are swallowed; it shares the
            // caches with the UI thread only through the lock-guarded save methods.
            _ = Task.Run(async () =>
            {
                try
                {
                    var apiKey = GetStoredApiKey();
                    var backendUrl = GetStoredBackendUrl();
                    // Without a stored key the backend is not contacted and the registry settings
                    // stay as they are.
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        var result = await ValidateLicenseAsync(backendUrl, apiKey);
                        // A null result changes nothing; each non-null part of a result overwrites
                        // or merges its own cache and registry value.
                        if (result != null)
                        {
                            if (result.CadProperties != null)
                            {
                                SaveConfiguredCadProperties(result.CadProperties);
                            }
                            if (result.CadPropertiesOptions != null)
                            {
                                SaveConfiguredCadPropertiesOptions(result.CadPropertiesOptions);
                            }
                            if (result.CadPropertyTypes != null)
                            {
                                SaveConfiguredCadPropertyTypes(result.CadPropertyTypes);
                            }
                            // Rewrites the template files so they show the properties just
                            // received from the backend.
                            DeployPropertyTabTemplates();
                        }
                    }
                }
                catch { }
            });

            // The document already active at connect time is handled directly here, the same way
            // as the event handlers handle documents.
            try
            {
                var sw = Application.Sw;
                if (sw != null)
                {
                    // Falls back to casting ActiveDoc when IActiveDoc2 is null; with no open
                    // document nothing is done.
                    var modelDoc = sw.IActiveDoc2 ?? sw.ActiveDoc as IModelDoc2;
                    if (modelDoc != null)
                    {
                        EnsurePropertiesOnModel(modelDoc);
                        // Only assemblies also get the component walk.
                        if (modelDoc.GetType() == swDocASSEMBLY)
                        {
                            EnsurePropertiesInAssembly(modelDoc);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Points the add-in's Icon Path value at the PNG next to the add-in assembly, under the
        /// same GUID as the class's Guid attribute.
        /// </summary>
        private static void EnsureAddInIconRegistered()
        {
            try
            {
                var assemblyDir = Path.GetDirectoryName(typeof(OdooSyncAddIn).Assembly.Location);
                var iconFileNamePng = "addin_icon_16.png";
                var resolvedIconPng = Path.Combine(assemblyDir ?? string.Empty, iconFileNamePng);

                // If the PNG isn't deployed beside the assembly, neither registry value is
                // touched.
                if (File.Exists(resolvedIconPng))
                {
                    using (var cu = Registry.CurrentUser.CreateSubKey(@"Software\SolidWorks\Addins\{A1B2C3D4-E5F6-4718-98A7-B8C9D0E1F2A3}"))
                    {
                        cu?.SetValue("Icon Path", resolvedIconPng);
                    }

                    try
                    {
                        // The machine-wide key is opened for writing, which throws without
                        // sufficient rights; the separate catch keeps the per-user value already
                        // written.
                        using (var lm = Registry.LocalMachine.OpenSubKey(@"Software\SolidWorks\Addins\{A1B2C3D4-E5F6-4718-98A7-B8C9D0E1F2A3}", true))
                        {
                            lm?.SetValue("Icon Path", resolvedIconPng);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Activation and open/create events share one handler path, so a document is processed
        /// every time it is activated, not only once.
        /// </summary>
        private void OnDocumentActivated(IXDocument doc)
        {
            EnsureDocumentProperties(doc);
        }

        private void OnDocumentEvent(IXDocument doc)
        {
            EnsureDocumentProperties(doc);
        }

        /// <summary>
        /// Only SolidWorks-backed documents are processed; every model gets the property pass, and
        /// assemblies also get the component walk. Errors are swallowed so a failing document
        /// doesn't break event handling.
        /// </summary>
        private void EnsureDocumentProperties(IXDocument doc)
        {
            try
            {
                // Documents of other kinds fail this cast and are ignored.
                var swDoc = doc as Xarial.XCad.SolidWorks.Documents.ISwDocument;
                if (swDoc != null)
                {
                    var swModel = swDoc.Model;
                    if (swModel != null)
                    {
                        EnsurePropertiesOnModel(swModel);
                        if (swModel.GetType() == swDocASSEMBLY)
                        {
                            EnsurePropertiesInAssembly(swModel);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Forwards to EnsurePropertiesOnModel and returns its count unchanged.
        /// </summary>
        private static int EnsureTipoAprovisionamientoOnModel(IModelDoc2 modelDoc)
        {
            return EnsurePropertiesOnModel(modelDoc);
        }

        /// <summary>
        /// Forwards to EnsurePropertiesInAssembly and returns its count unchanged.
        /// </summary>
        private static int EnsureTipoAprovisionamientoInAssembly(IModelDoc2 swModel)
        {
            return EnsurePropertiesInAssembly(swModel);
        }


        /// <summary>
        /// Ensures Tipo_Aprovisionamiento and each configured CAD property on one model, and
        /// returns the sum of the counts reported by EnsureSinglePropertyOnModel; a null model
        /// gives 0.
        /// </summary>
        private static int EnsurePropertiesOnModel(IModelDoc2 modelDoc)
        {
            if (modelDoc == null)
            {
                return 0;
            }

            int createdCount = 0;
            // Tipo_Aprovisionamiento is always handled first and as a non-yes/no property,
            // whatever the type map says about it.
            createdCount += EnsureSinglePropertyOnModel(modelDoc, PropTipoAprovisionamiento, isYesNo: false);

            var dynamicProps = GetConfiguredCadProperties();
            var propTypes = GetConfiguredCadPropertyTypes();
            bool isAssembly = false;
            // If GetType throws, the model is treated as not being an assembly, so assembly-only
            // properties are skipped for it.
            try { isAssembly = modelDoc.GetType() == swDocASSEMBLY; } catch { }

            foreach (var prop in dynamicProps)
            {
                if (!string.IsNullOrWhiteSpace(prop) && !string.Equals(prop, PropTipoAprovisionamiento, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: for props ["Soldado", "Cliente"] with types {Soldado: yes_no,
                    // Cliente: assembly_text}, a part or drawing gets Tipo and Soldado (yes/no),
                    // while Cliente is skipped.
                    if (!isAssembly && IsAssemblyOnlyProperty(propTypes, prop))
                    {
                        continue; // Filter out assembly-level conditional properties in Parts
                    }
                    // The name is trimmed before the lookup, and the type map's case-insensitive
                    // comparer makes "YES_NO" and "Yes_No" count as yes/no too.
                    bool isYesNo = propTypes.TryGetValue(prop.Trim(), out var pType) &&
                        string.Equals(pType, "yes_no", StringComparison.OrdinalIgnoreCase);

                    createdCount += EnsureSinglePropertyOnModel(modelDoc, prop.Trim(), isYesNo);
                }
            }

            return createdCount;
        }

        /// <summary>
        /// True only when the trimmed name maps to "assembly_text", compared without regard to
        /// case; names missing from the map are not assembly-only.
        /// </summary>
        private static bool IsAssemblyOnlyProperty(Dictionary<string, string> propTypes, string prop)
        {
            return propTypes.TryGetValue(prop.Trim(), out var type) &&
                   string.Equals(type, "assembly_text", StringComparison.OrdinalIgnoreCase);
        }
    }
}
