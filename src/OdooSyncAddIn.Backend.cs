/*
 * Sends bill-of-materials JSON and license checks over HTTP from the SolidWorks add-in, and reads
 * names, paths and custom properties from model documents. Each synchronous wrapper
 * (ValidateLicenseSync, SendBomToBackendSync) runs its async counterpart through RunWithPump and
 * turns every failure into a result object or message string instead of throwing. License
 * validation derives its endpoint from the configured backend URL, and saves the property settings
 * returned by the server as a side effect. Static state is shared by all instances: the log lock,
 * the sync flag and several case-insensitive caches.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.Documents;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.Base.Enums;
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;

namespace Cad2OdooAddIn
{
    public partial class OdooSyncAddIn : SwAddInEx
    {
        /// <summary>
        /// Static, so one flag is shared by every instance of the add-in class in the process.
        /// </summary>
        private static bool _isSyncing = false;

        // Diagnostic Logging System
        private static readonly object _logLock = new object();
        /// <summary>
        /// Appends one timestamped line to a log file in the user's temp folder; the whole body
        /// sits in a try with an empty catch, so a logging failure never reaches the caller.
        /// </summary>
        public static void LogDiagnostic(string message)
        {
            try
            {
                string tempDir = System.IO.Path.GetTempPath();
                string logPath = System.IO.Path.Combine(tempDir, "cad2odoo_sync.log");
                // The millisecond timestamp and the managed thread id let entries from the calling
                // thread and from Task.Run worker threads be told apart and ordered.
                string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [T{System.Threading.Thread.CurrentThread.ManagedThreadId}] {message}\r\n";
                // Serializes writers within the process, so lines from concurrent threads are not
                // interleaved in the file.
                lock (_logLock)
                {
                    System.IO.File.AppendAllText(logPath, logLine);
                }
            }
            catch { }
        }

        // Helper to synchronously wait on a Task while pumping Windows messages.
        private static T RunWithPump<T>(Func<Task<T>> taskFunc, int timeoutSeconds = 120)
        {
            // The async work starts on the thread pool, so its awaits resume there and do not need
            // the calling thread, which stays busy in the loop below.
            var task = Task.Run(taskFunc);
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Polls every 25 ms while DoEvents keeps the host UI processing messages. With
            // timeoutSeconds = 20, the loop throws once the stopwatch passes 20000 ms.
            while (!task.IsCompleted)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(25);

                if (sw.ElapsedMilliseconds > timeoutSeconds * 1000)
                {
                    throw new TimeoutException($"Tiempo de espera agotado ({timeoutSeconds}s) esperando respuesta del servidor.");
                }
            }
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException, so callers' catch blocks see the original exception type.
            return task.GetAwaiter().GetResult();
        }

        // Bridge synchronously to ValidateLicenseAsync
        private static LicenseValidationResult ValidateLicenseSync(string backendUrl, string apiKey)
        {
            LogDiagnostic("ValidateLicenseSync: Consultando licencia en '" + backendUrl + "'...");
            try
            {
                // The 20-second pump wait is longer than the 15-second HttpClient timeout in
                // ValidateLicenseAsync, so a slow server is normally reported there first. The
                // pump's TimeoutException is the backstop.
                return RunWithPump(async () => await ValidateLicenseAsync(backendUrl, apiKey), timeoutSeconds: 20);
            }
            catch (Exception ex)
            {
                LogDiagnostic($"ValidateLicenseSync: Excepción {ex.Message}");
                // Any exception, such as the pump's TimeoutException, becomes an invalid result
                // with status "ERROR", so callers always receive an object.
                return new LicenseValidationResult
                {
                    Valid = false,
                    Status = "ERROR",
                    Message = "Error al validar licencia con el servidor: " + ex.Message
                };
            }
        }

        // Bridge synchronously to SendBomToBackendAsync using Task.Run + message pumping to avoid an STA deadlock
        private static string SendBomToBackendSync(string jsonPayload, string backendUrl, string apiKey)
        {
            LogDiagnostic("SendBomToBackendSync: Transmitiendo BOM a '" + backendUrl + "'...");
            try
            {
                // This wait and the HttpClient timeout are both 120 seconds, so a slow upload may
                // end with either the async method's timeout message or a TimeoutException caught
                // below.
                return RunWithPump(async () => await SendBomToBackendAsync(jsonPayload, backendUrl, apiKey), timeoutSeconds: 120);
            }
            catch (Exception ex)
            {
                LogDiagnostic($"SendBomToBackendSync: Excepción {ex.Message}");
                // Uses the same cross-mark prefix as the async method's failures, so success and
                // failure strings share one format.
                return $"✖ Error al transmitir BOM al servidor: " + ex.Message;
            }
        }

        // Actual async implementation of BOM transmission
        private static async Task<string> SendBomToBackendAsync(string jsonPayload, string backendUrl, string apiKey)
        {
            // A new client is created per call and disposed when the method returns.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(120); // 120s timeout for heavy sequences
            // The key travels in the x-tenant-key header on this request.
            httpClient.DefaultRequestHeaders.Add("x-tenant-key", apiKey);
            using var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");

            try
            {
                // Non-success status codes do not throw; the body is read in both cases and
                // embedded in the returned text.
                var response = await httpClient.PostAsync(backendUrl, content);
                string responseBody = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return $"✔ Sincronización exitosa con Odoo (HTTP {(int)response.StatusCode}):\n{responseBody}";
                }
                else
                {
                    return $"✖ Error devuelto por FastAPI (HTTP {(int)response.StatusCode}):\n{responseBody}";
                }
            }
            catch (HttpRequestException reqEx)
            {
                // HttpRequestException covers connection-level failures. HttpClient reports its
                // Timeout elapsing as TaskCanceledException, which the next catch handles.
                return $"✖ Error de conexión con backend (" + backendUrl + "):\n" + reqEx.Message;
            }
            catch (TaskCanceledException)
            {
                // The 120 here is a literal and has to be kept in step with the Timeout set above.
                return $"✖ Tiempo de espera agotado (" + 120 + "s) al transmitir BOM a (" + backendUrl + ").";
            }
            catch (Exception ex)
            {
                return $"✖ Error al transmitir BOM: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the license-validation endpoint derived from the configured backend URL.
        /// </summary>
        private static string GetLicenseValidationUrl(string backendUrl)
        {
            // A blank or whitespace URL falls back to a fixed default validation endpoint.
            if (string.IsNullOrWhiteSpace(backendUrl))
                return "https://licensing.example/api/v1/licenses/validate";

            var trimmed = backendUrl.Trim();

            // Compatibilidad: si el backend configurado sigue siendo el endpoint BOM legacy,
            // la validacion debe ir sobre /licenses/validate dentro del mismo prefijo API.
            if (trimmed.EndsWith("/sync-bom", StringComparison.OrdinalIgnoreCase))
            {
                // Range slicing drops the 9-character suffix, so "host/api/sync-bom" becomes
                // "host/api", and the result is "host/api/licenses/validate".
                var apiBase = trimmed[..^"/sync-bom".Length];
                return apiBase + "/licenses/validate";
            }

            // A URL that already points at the validation endpoint is returned as is, after
            // trimming.
            if (trimmed.EndsWith("/licenses/validate", StringComparison.OrdinalIgnoreCase))
                return trimmed;

            // Trailing slashes are removed before appending, so "host/api/" and "host/api" both
            // give "host/api/licenses/validate".
            return trimmed.TrimEnd('/') + "/licenses/validate";
        }

        // Actual async implementation of license validation
        private static async Task<LicenseValidationResult> ValidateLicenseAsync(string backendUrl, string apiKey)
        {
            // Deriva /licenses/validate a partir del backendUrl.
            // GetLicenseValidationUrl() devuelve el endpoint de validacion y soporta el caso
            // en que backendUrl ya este configurado directamente sobre /licenses/validate.
            string validateUrl = GetLicenseValidationUrl(backendUrl);

            // The try covers the whole exchange, so every failure becomes a result. The 15-second
            // timeout surfaces as TaskCanceledException, which lands in the generic catch as
            // UNKNOWN_ERROR.
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(15); // 15s license check
                    httpClient.DefaultRequestHeaders.Add("x-tenant-key", apiKey);

                    // The key is sent again as api_key in the JSON body, alongside the header.
                    var reqObj = new { api_key = apiKey };
                    string jsonPayload = JsonConvert.SerializeObject(reqObj);

                    using (var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json"))
                    {
                        var response = await httpClient.PostAsync(validateUrl, content);
                        string responseBody = await response.Content.ReadAsStringAsync();

                        if (response.IsSuccessStatusCode)
                        {
                            // Successful responses persist server-supplied settings before
                            // returning. The three CAD collections are saved only when non-empty,
                            // so an empty list leaves previously saved values in place. The STEP,
                            // PDF and drawing-edit settings are saved whenever they are non-null.
                            var result = JsonConvert.DeserializeObject<LicenseValidationResult>(responseBody);
                            if (result != null)
                            {
                                if (result.CadProperties != null && result.CadProperties.Count > 0)
                                {
                                    SaveConfiguredCadProperties(result.CadProperties);
                                }
                                if (result.CadPropertiesOptions != null && result.CadPropertiesOptions.Count > 0)
                                {
                                    SaveConfiguredCadPropertiesOptions(result.CadPropertiesOptions);
                                }
                                if (result.CadPropertyTypes != null && result.CadPropertyTypes.Count > 0)
                                {
                                    SaveConfiguredCadPropertyTypes(result.CadPropertyTypes);
                                }
                                if (result.StepProperties != null)
                                {
                                    SaveStepProperties(result.StepProperties);
                                }
                                if (result.PdfProperties != null)
                                {
                                    SavePdfProperties(result.PdfProperties);
                                }
                                if (result.DrawingEditProperties != null)
                                {
                                    SaveDrawingEditProperties(result.DrawingEditProperties);
                                }
                            }
                            // A null deserialization result is replaced by an invalid "ERROR"
                            // result, so a success status alone never yields a null.
                            return result ?? new LicenseValidationResult { Valid = false, Status = "ERROR", Message = "Respuesta vacía del servidor de validación de licencias." };
                        }
                        else
                        {
                            // Error bodies that are JSON objects with a "detail" key supply the
                            // message; any other body fails or skips the parse and is used raw.
                            // For example, a 403 with {"detail":"expired"} gives "... (HTTP 403):
                            // expired".
                            string errorMsg = responseBody;
                            try
                            {
                                var errObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseBody);
                                if (errObj != null && errObj.TryGetValue("detail", out var detailVal))
                                {
                                    errorMsg = detailVal?.ToString() ?? responseBody;
                                }
                            }
                            catch { }

                            return new LicenseValidationResult
                            {
                                Valid = false,
                                Status = "HTTP_ERROR",
                                Message = $"Rechazado por el servidor (HTTP {(int)response.StatusCode}): {errorMsg}"
                            };
                        }
                    }
                }
            }
            catch (HttpRequestException reqEx)
            {
                return new LicenseValidationResult
                {
                    Valid = false,
                    Status = "CONNECTION_ERROR",
                    Message = "No se pudo conectar con el servidor de licencias (" + validateUrl + "): " + reqEx.Message
                };
            }
            catch (Exception ex)
            {
                return new LicenseValidationResult
                {
                    Valid = false,
                    Status = "UNKNOWN_ERROR",
                    Message = "Error al verificar licencia: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Collects document-level custom properties, then overlays those of configName if one is
        /// given. The dictionary ignores case, so a configuration value replaces a document value
        /// of the same name. Each stage has its own try, so a failure keeps whatever was already
        /// gathered.
        /// </summary>
        private static Dictionary<string, string> GetAllModelCustomProperties(object rawModelDoc, string configName = "")
        {
            var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (rawModelDoc == null) return props;
            try
            {
                // Objects that are not IModelDoc2 yield an empty dictionary.
                if (rawModelDoc is not IModelDoc2 swModel) return props;

                var extension = swModel.Extension;
                if (extension == null) return props;

                // 1. General Document properties
                try
                {
                    // An empty configuration name selects the document-level property manager.
                    var generalPropMgr = extension.get_CustomPropertyManager("");
                    if (generalPropMgr != null)
                    {
                        var names = generalPropMgr.GetNames() as string[];
                        if (names != null)
                        {
                            foreach (var name in names)
                            {
                                if (string.IsNullOrWhiteSpace(name)) continue;
                                // The resolved value is preferred and the raw text is used when
                                // the resolved value is blank. Blank results are skipped, so they
                                // never overwrite an earlier entry.
                                generalPropMgr.Get4(name, false, out string valOut, out string resVal);
                                string val = !string.IsNullOrWhiteSpace(resVal) ? resVal : valOut;
                                if (!string.IsNullOrWhiteSpace(val))
                                {
                                    props[name.Trim()] = val.Trim();
                                }
                            }
                        }
                    }
                }
                catch { }

                // 2. Configuration-specific properties
                if (!string.IsNullOrWhiteSpace(configName))
                {
                    try
                    {
                        var configPropMgr = extension.get_CustomPropertyManager(configName);
                        if (configPropMgr != null)
                        {
                            var names = configPropMgr.GetNames() as string[];
                            if (names != null)
                            {
                                foreach (var name in names)
                                {
                                    if (string.IsNullOrWhiteSpace(name)) continue;
                                    configPropMgr.Get4(name, false, out string valOut, out string resVal);
                                    string val = !string.IsNullOrWhiteSpace(resVal) ? resVal : valOut;
                                    if (!string.IsNullOrWhiteSpace(val))
                                    {
                                        // When a name already exists, only the value changes and
                                        // the key keeps the document-level spelling. Document
                                        // "Material"=Steel plus configuration "material"=Aluminium
                                        // gives "Material"=Aluminium.
                                        props[name.Trim()] = val.Trim();
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return props;
        }

        /// <summary>
        /// Tries the typed interop call first. If the object is not IModelDoc2, or the call returns
        /// blank or throws, the same method is called late-bound through dynamic. "Documento" is
        /// returned when both yield nothing.
        /// </summary>
        private static string GetSafeTitle(object swModel)
        {
            if (swModel is IModelDoc2 m)
            {
                try
                {
                    string t = m.GetTitle();
                    if (!string.IsNullOrWhiteSpace(t)) return t;
                }
                catch { }
            }
            try
            {
                if (swModel != null)
                {
                    dynamic dyn = swModel;
                    string t = (string)dyn.GetTitle();
                    if (!string.IsNullOrWhiteSpace(t)) return t;
                }
            }
            catch { }
            return "Documento";
        }

        /// <summary>
        /// Follows the same typed-then-dynamic order as GetSafeTitle, but returns string.Empty when
        /// no non-blank path is obtained.
        /// </summary>
        private static string GetSafePath(object swModel)
        {
            if (swModel is IModelDoc2 m)
            {
                try
                {
                    string p = m.GetPathName();
                    if (!string.IsNullOrWhiteSpace(p)) return p;
                }
                catch { }
            }
            try
            {
                if (swModel != null)
                {
                    dynamic dyn = swModel;
                    string p = (string)dyn.GetPathName();
                    if (!string.IsNullOrWhiteSpace(p)) return p;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Strips the text from the first '@' on, then a trailing numeric "-n" suffix.
        /// "Bracket-2@Assy" becomes "Bracket-2", then "Bracket"; "Plate-A" is unchanged. An '@' or
        /// '-' at index 0 is not treated as a separator.
        /// </summary>
        private static string CleanComponentName(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName)) return string.Empty;
            int atIdx = rawName.IndexOf('@');
            string baseName = atIdx > 0 ? rawName.Substring(0, atIdx) : rawName;
            int dashIdx = baseName.LastIndexOf('-');
            if (dashIdx > 0 && int.TryParse(baseName.Substring(dashIdx + 1), out _))
            {
                baseName = baseName.Substring(0, dashIdx);
            }
            return baseName;
        }

        // ═══════════════════════════════════════════════════════════════════
        // STEP FILE CACHE
        // ═══════════════════════════════════════════════════════════════════
        private static readonly Dictionary<string, string> _stepCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Multi-drawing cache: keeps every exported drawing stored under the same key.
        /// </summary>
        private static readonly Dictionary<string, List<DrawingExport>> _drawingCache =
            new Dictionary<string, List<DrawingExport>>(StringComparer.OrdinalIgnoreCase);

        private static readonly List<string> _dxfFailures = new List<string>();

        /// <summary>
        /// Like the other caches here, this one is static with an ordinal case-insensitive
        /// comparer, so entries live as long as the process and keys such as "ABC" and "abc" share
        /// one slot.
        /// </summary>
        private static readonly Dictionary<string, string> _dxfCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, List<(string, HashSet<string>)>> _drawingIndex =
            new Dictionary<string, List<(string, HashSet<string>)>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A public parameterless constructor is what COM activation of the add-in class calls.
        /// </summary>
        public OdooSyncAddIn() { }
    }
}
