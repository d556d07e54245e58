/*
 * Detects SolidWorks sheet-metal parts, picks which configuration to cut from, and exports the
 * flat pattern to DXF returned as Base64; it also lists feature types for diagnostics.
 * ResolveCuttingConfiguration gives the configuration named in a custom property priority over the
 * referenced one, but only if GetStoredCutConfiguration finds it among the document's
 * configurations. ExportFlatPatternDxfBase64 temporarily changes a user preference and may
 * activate another configuration, then undoes both in its finally block and deletes its temporary
 * file. Errors are logged or swallowed and come back as an empty string, false or null instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Xarial.XCad.SolidWorks;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Cad2OdooAddIn
{
    public partial class OdooSyncAddIn : SwAddInEx
    {
        /// <summary>
        /// Searches the installed image encoders linearly for the one whose FormatID equals the
        /// format's Guid, and returns null when none matches.
        /// </summary>
        private static global::System.Drawing.Imaging.ImageCodecInfo GetEncoder(global::System.Drawing.Imaging.ImageFormat format)
        {
            foreach (global::System.Drawing.Imaging.ImageCodecInfo codec in global::System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Lee de la pieza la configuración de corte guardada en su propiedad personalizada.
        /// <c>configNames</c> (si se pasa) valida que la configuración siga existiendo; si no, se consultan
        /// las configuraciones del documento.
        /// </summary>
        private static string GetStoredCutConfiguration(object rawModelDoc, IEnumerable<string> configNames = null)
        {
            // Null or anything that is not an IModelDoc2 yields an empty string, which
            // ResolveCuttingConfiguration reads as "nothing stored".
            if (!(rawModelDoc is IModelDoc2 doc)) return string.Empty;
            try
            {
                string stored = GetSafeModelProperty(doc, PropConfiguracionCorte, "").Trim();
                if (string.IsNullOrEmpty(stored)) return string.Empty;

                // Without configNames it asks the document; the as-cast turns a non-array result
                // into null, which then returns empty.
                IEnumerable<string> names = configNames ?? doc.GetConfigurationNames() as string[];
                if (names == null) return string.Empty;
                // Names are trimmed and compared case-insensitively, and the document's own
                // spelling is returned: stored "corte" against [" Corte ", "Default"] gives
                // "Corte". A stored name that no longer exists gives empty, so a stale property
                // cannot select a missing configuration.
                return names.FirstOrDefault(n => string.Equals(n?.Trim(), stored, StringComparison.OrdinalIgnoreCase))?.Trim() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Resuelve la configuración que hay que usar para medir y exportar: la guardada en la pieza
        /// tiene prioridad sobre la referenciada.
        /// </summary>
        private static string ResolveCuttingConfiguration(object modelDoc, string referencedConfig)
        {
            // No name list is passed, so the document's configurations are always queried here.
            string stored = GetStoredCutConfiguration(modelDoc);
            if (!string.IsNullOrEmpty(stored)) return stored;
            // Fallback: the referenced configuration, trimmed, with null becoming empty.
            return (referencedConfig ?? string.Empty).Trim();
        }

        /// <summary>
        /// Tipos de feature del árbol, en orden y sin repetir, para el diagnóstico.
        /// </summary>
        private static string DescribeFeatureTypes(object rawModelDoc, int max = 60)
        {
            var names = new List<string>();
            try
            {
                if (rawModelDoc is IModelDoc2 doc)
                {
                    object feat = doc.FirstFeature();
                    // The cap counts distinct names, not features visited, so a tree of repeated
                    // types is walked to the end.
                    while (feat != null && names.Count < max)
                    {
                        string tn = string.Empty;
                        // A feature whose type name cannot be read is skipped rather than aborting
                        // the walk.
                        try { tn = (((IFeature)feat).GetTypeName2() as string) ?? string.Empty; } catch { }
                        // Keeps first-appearance order and the first spelling seen; "Sketch"
                        // followed by "SKETCH" adds only "Sketch".
                        if (!string.IsNullOrEmpty(tn) && !names.Contains(tn, StringComparer.OrdinalIgnoreCase)) names.Add(tn);
                        // If advancing fails, the walk ends instead of repeating the same feature
                        // forever.
                        try { feat = ((IFeature)feat).GetNextFeature(); } catch { feat = null; }
                    }
                }
            }
            catch { }
            return string.Join(", ", names);
        }

        // Detección de chapa: la pieza debe ser de tipo pieza y tener en su árbol una feature de chapa.
        private static bool IsSheetMetalPart(dynamic modelDoc)
        {
            if (modelDoc == null) return false;
            try
            {
                // Late-bound helpers are used because the document is dynamic; anything other than
                // a part returns false before the tree is walked.
                if ((int)GetDocumentType(modelDoc) != (int)swDocumentTypes_e.swDocPART) return false;
                dynamic feat = CallComMethod(modelDoc, "FirstFeature");
                while (feat != null)
                {
                    string tn = string.Empty;
                    try { tn = (string)feat.GetTypeName2() ?? string.Empty; } catch { }
                    // The first feature with any of these three type names anywhere in the tree
                    // ends the search with true.
                    if (tn.Equals("SheetMetal", StringComparison.OrdinalIgnoreCase)
                        || tn.Equals("FlatPattern", StringComparison.OrdinalIgnoreCase)
                        || tn.Equals("SMBaseFlange", StringComparison.OrdinalIgnoreCase)) return true;
                    try { feat = feat.GetNextFeature(); } catch { feat = null; }
                }
            }
            catch { }
            // Reached when no sheet-metal feature was found or any call threw.
            return false;
        }

        /// <summary>
        /// Exporta el despliegue de la chapa a DXF en la configuración de corte indicada y devuelve el
        /// fichero en Base64. Durante la exportación se desactiva el mapa del DXF y, al terminar, se
        /// restauran la preferencia y la configuración activa originales.
        /// </summary>
        private static string ExportFlatPatternDxfBase64(object swApp, dynamic modelDoc, string partNumber, string cutConfig = "")
        {
            if (modelDoc == null) return null;
            string tempFolder = Path.GetTempPath();
            // Characters not allowed in file names become "_" via Split/Join, and a GUID suffix
            // keeps exports from colliding: "PN:12" becomes "PN_12_despliegue_<guid>.dxf".
            string dxfFilePath = Path.Combine(tempFolder, $"{string.Join("_", partNumber.Split(Path.GetInvalidFileNameChars()))}_despliegue_{Guid.NewGuid():N}.dxf");
            // These flags record what was actually changed, so the finally block undoes only that.
            bool originalMap = false;
            bool mapSet = false;
            var doc = modelDoc as IModelDoc2;
            var sw = swApp as ISldWorks;
            string activeConfig = string.Empty;
            bool configSwitched = false;
            try
            {
                string modelPath = GetSafePath(modelDoc);
                // ExportToDWG2 receives this path, so an unsaved or missing model is rejected
                // before anything is changed.
                if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
                {
                    LogDiagnostic($"DXF[{partNumber}]: ruta del modelo no válida o inexistente: '{modelPath}'");
                    return null;
                }

                if (!string.IsNullOrWhiteSpace(cutConfig) && doc != null)
                {
                    try
                    {
                        activeConfig = (doc.GetActiveConfiguration() as IConfiguration)?.Name ?? string.Empty;
                        // The case-insensitive check avoids a needless switch; configSwitched is
                        // set only from a successful switch, so restoring happens only after a
                        // real change.
                        if (!string.Equals(activeConfig, cutConfig, StringComparison.OrdinalIgnoreCase))
                        {
                            bool switched = doc.ShowConfiguration2(cutConfig);
                            configSwitched = switched;
                            LogDiagnostic($"DXF[{partNumber}]: configuración '{activeConfig}' -> '{cutConfig}': {(switched ? "activada" : "NO se pudo activar")}.");
                        }
                    }
                    catch (Exception cfgEx)
                    {
                        LogDiagnostic($"DXF[{partNumber}]: error al activar la configuración de corte '{cutConfig}': {cfgEx.Message}");
                    }
                }

                try
                {
                    if (sw == null) throw new InvalidCastException("swApp no es ISldWorks");
                    // The original value is read before forcing true; mapSet is set only after the
                    // write succeeds, so a failed write is never "restored".
                    originalMap = sw.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swDXFDontShowMap);
                    sw.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swDXFDontShowMap, true);
                    mapSet = true;
                }
                catch (Exception mapEx)
                {
                    LogDiagnostic($"DXF[{partNumber}]: no se pudo ajustar swDXFDontShowMap: {mapEx.Message}");
                }

                double[] emptyView = new double[] { 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0 };
                bool exported = false;

                // Each option is tried first with the typed PartDoc call and then late-bound,
                // giving up to four attempts; the loop stops as soon as the file exists.
                foreach (int option in new int[] { 1, 5 })
                {
                    if (File.Exists(dxfFilePath)) break;
                    try
                    {
                        var pd = modelDoc as PartDoc;
                        if (pd != null)
                        {
                            // The return value is only logged; success is judged by the file on
                            // disk.
                            exported = pd.ExportToDWG2(dxfFilePath, modelPath, 1, true, emptyView, false, false, option, null);
                            LogDiagnostic($"DXF[{partNumber}]: ExportToDWG2 (tipado, opciones={option}) devolvió {exported}; fichero existe: {File.Exists(dxfFilePath)}");
                        }
                    }
                    catch (Exception typedEx)
                    {
                        LogDiagnostic($"DXF[{partNumber}]: ExportToDWG2 (tipado, opciones={option}) lanzó {typedEx.GetType().Name}: {typedEx.Message}");
                    }
                    if (File.Exists(dxfFilePath)) break;
                    try
                    {
                        object result = CallComMethod(modelDoc, "ExportToDWG2", dxfFilePath, modelPath, 1, true, emptyView, false, false, option, null);
                        // A non-bool result counts as false.
                        exported = result is bool && (bool)result;
                        LogDiagnostic($"DXF[{partNumber}]: ExportToDWG2 (tardío, opciones={option}) devolvió {result}; fichero existe: {File.Exists(dxfFilePath)}");
                    }
                    catch (Exception dynEx)
                    {
                        // Reflection wraps the COM error in a TargetInvocationException, so the
                        // inner exception is logged to show the real cause.
                        var real = (dynEx is System.Reflection.TargetInvocationException tie && tie.InnerException != null)
                            ? tie.InnerException : dynEx;
                        LogDiagnostic($"DXF[{partNumber}]: ExportToDWG2 (tardío, opciones={option}) lanzó {real.GetType().Name}: {real.Message}");
                    }
                }

                // A zero-length file is treated as a failed export and falls through to the null
                // result.
                if (File.Exists(dxfFilePath) && new FileInfo(dxfFilePath).Length > 0)
                {
                    byte[] bytes = File.ReadAllBytes(dxfFilePath);
                    LogDiagnostic($"DXF[{partNumber}]: exportado correctamente ({bytes.Length} bytes).");
                    return Convert.ToBase64String(bytes);
                }

                // Reached when none of the attempts left a non-empty file.
                LogDiagnostic($"DXF[{partNumber}]: no se generó ningún fichero DXF (¿despliegue suprimido o sin pieza de chapa válida en la configuración activa?).");
            }
            catch (Exception ex)
            {
                LogDiagnostic($"DXF[{partNumber}]: error inesperado: {ex}");
            }
            finally
            {
                if (mapSet)
                {
                    // Errors while restoring are ignored so they cannot replace the method's
                    // result.
                    try { if (sw != null) sw.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swDXFDontShowMap, originalMap); } catch { }
                }
                // Se devuelve la configuración activa original: el cambio fue sólo para generar este DXF.
                if (configSwitched && doc != null && !string.IsNullOrWhiteSpace(activeConfig))
                {
                    try
                    {
                        bool restored = doc.ShowConfiguration2(activeConfig);
                        LogDiagnostic($"DXF[{partNumber}]: configuración restaurada a '{activeConfig}': {restored}.");
                    }
                    catch (Exception restoreEx)
                    {
                        LogDiagnostic($"DXF[{partNumber}]: no se pudo restaurar la configuración '{activeConfig}': {restoreEx.Message}");
                    }
                }
                // Runs on every path, including success, because the bytes were already encoded
                // before finally executes.
                try { if (File.Exists(dxfFilePath)) File.Delete(dxfFilePath); } catch { }
            }
            // Reached only after a failure was logged above.
            return null;
        }
    }
}
