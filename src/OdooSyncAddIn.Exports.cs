using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xarial.XCad.SolidWorks;

namespace Cad2OdooAddIn
{
    public partial class OdooSyncAddIn : SwAddInEx
    {
        /// <summary>
        /// Opcional: se adjunta la pieza en formato STEP ("{ref}.step"), para
        /// que en Odoo la pieza tenga su modelo 3D asociado.
        /// modelDoc lleva la pieza activa en la configuración buena; config vacía
        /// (pieza de una sola configuración que no se sacó en la BOM) = activa.
        /// </summary>
        private static string ExportStepBase64(object modelDoc,
            string partNumber, string config)
        {
            var doc = modelDoc as IModelDoc2;
            if (doc == null) return null;
            // A random suffix keeps the temporary name unique, so two exports of the same
            // reference in one run cannot overwrite or delete each other's file.
            string path = Path.Combine(Path.GetTempPath(),
                $"{string.Join("_", partNumber.Split(Path.GetInvalidFileNameChars()))}_{Guid.NewGuid():N}.step");
            string prevConfig = string.Empty;
            bool switched = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(config))
                {
                    prevConfig = (doc.GetActiveConfiguration() as IConfiguration)?.Name ?? string.Empty;
                    // The comparison ignores case, so a configuration that differs from the active
                    // one only in letter case is not reactivated.
                    if (!string.Equals(prevConfig, config,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // switched is true only when the configuration change actually succeeded.
                        // The finally block restores the previous configuration only in that case,
                        // so a failed switch never triggers a spurious restore.
                        switched = doc.ShowConfiguration2(config);
                        LogDiagnostic(
                            $"STEP[{partNumber}]: configuración '{prevConfig}' -> '{config}': " +
                            $"{(switched ? "activada" : "NO se pudo activar")}.");
                    }
                }
                int err = 0, warn = 0;
                // The Copy option writes the STEP file without making it the document's path, so
                // the open part keeps its own file name.
                bool ok = doc.Extension.SaveAs(path,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy),
                    null, ref err, ref warn);
                LogDiagnostic($"STEP[{partNumber}]: SaveAs devolvió {ok} (errores={err}, avisos={warn}); " +
                              $"fichero existe: {File.Exists(path)}");
                // An existing but zero-length file counts as a failure, just like a missing one.
                if (File.Exists(path) && new FileInfo(path).Length > 0)
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    LogDiagnostic($"STEP[{partNumber}]: exportado correctamente ({bytes.Length} bytes).");
                    return Convert.ToBase64String(bytes);
                }
                LogDiagnostic($"STEP[{partNumber}]: no se generó ningún fichero STEP.");
            }
            catch (Exception e)
            {
                LogDiagnostic($"STEP[{partNumber}]: error: {e.Message}");
            }
            finally
            {
                // An empty prevConfig means the original configuration name could not be read, so
                // there is nothing to go back to and the current one is left active.
                if (switched && !string.IsNullOrWhiteSpace(prevConfig))
                {
                    try { doc.ShowConfiguration2(prevConfig); }
                    catch { /* si no se puede, se dejará la configuración actual */ }
                }
                // The temporary file is deleted on every path: success, failure or exception. The
                // Base64 string has already been built before this point.
                try { if (File.Exists(path)) File.Delete(path); }
                catch { /* temporal sin importancia */ }
            }
            // This is reached after an exception, or when no non-empty file was produced.
            return null;
        }
        /// <summary>
        /// Busca en la carpeta del modelo planos (*.slddrw) que lo referencien.
        /// La referencia real es la matriz de dependencias del dibujo (un plano
        /// referencia cada .sldprt/.sldasm que muestra); se ignoran ficheros
        /// temporales (~$). Se devuelven todos los que lo referencien, para que
        /// un despiece pueda adjuntar el PDF de cada uno de sus planos.
        ///
        /// El índice de la carpeta (todos los planos y sus dependencias) se
        /// construye una única vez por carpeta en la ejecución.
        /// </summary>
        private static System.Collections.Generic.List<string> FindDrawingsReferencingModel(
            ISldWorks app, string modelPath, string partNumber)
        {
            try
            {
                string folder = Path.GetDirectoryName(modelPath) ?? string.Empty;
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return new System.Collections.Generic.List<string>();

                System.Collections.Generic.List<(string dwg, System.Collections.Generic.HashSet<string> deps)> index;
                // The index is built once per folder and kept in _drawingIndex. Drawings added or
                // changed in that folder later in the same run are not seen.
                if (!_drawingIndex.TryGetValue(folder, out index))
                {
                    index = new System.Collections.Generic.List<(string dwg, System.Collections.Generic.HashSet<string> deps)>();
                    foreach (string dwg in Directory.GetFiles(folder, "*.slddrw"))
                    {
                        // Los *.slddrw temporales (~$) son ficheros de bloqueo de
                        // SolidWorks (existen mientras el plano está abierto), no
                        // planos.
                        if (Path.GetFileName(dwg).StartsWith("~$", StringComparison.Ordinal)) continue;
                        var deps = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        try
                        {
                            // When reading a drawing's references fails, that drawing is still
                            // indexed with an empty set. It will then match no model, instead of
                            // aborting the whole scan.
                            var list = app.GetDocumentDependencies2(dwg, false, true, false)
                                          as string[];
                            if (list != null)
                                foreach (string d in list)
                                    if (!string.IsNullOrWhiteSpace(d)) deps.Add(d);
                        }
                        catch (Exception e)
                        {
                            LogDiagnostic($"PDF: no se pudieron leer las referencias de '{Path.GetFileName(dwg)}': {e.Message}");
                        }
                        index.Add((dwg, deps));
                    }
                    _drawingIndex[folder] = index;
                }

                // Todos los planos que referencian al modelo (orden estable).
                var found = index.Where(i => i.deps.Contains(modelPath))
                                 .Select(i => i.dwg)
                                 .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                 .ToList();

                // The ordinal sort keeps the order stable between runs, so the first drawing
                // chosen elsewhere is always the same one.
                if (found.Count > 0)
                    LogDiagnostic($"PDF[{partNumber}]: planos que referencian a la pieza: " +
                                  $"{string.Join(", ", found.Select(Path.GetFileName))}.");
                else
                    LogDiagnostic($"PDF[{partNumber}]: ningún plano de la carpeta referencia a la pieza.");

                return found;
            }
            catch (Exception e)
            {
                LogDiagnostic($"PDF[{partNumber}]: error buscando planos existentes: {e.Message}");
                // Any failure here is reported as "no drawings", never as an exception.
                return new System.Collections.Generic.List<string>();
            }
        }
        /// <summary>
        /// Exporta TODOS los planos de la pieza y los devuelve como lista (orden
        /// estable).
        /// </summary>
        /// <returns>La lista de planos exportados como Base64, o null si no hay
        /// ninguno.</returns>
        private static System.Collections.Generic.List<DrawingExport> ExportDrawingFiles(
            object swAppDyn, object modelDoc, string partNumber,
            string config, bool wantPdf, bool wantEdit)
        {
            var app = swAppDyn as ISldWorks;
            if (app == null || !(modelDoc is IModelDoc2))
            {
                LogDiagnostic($"PDF[{partNumber}]: no hay acceso a SolidWorks.");
                return null;
            }

            string path = GetSafePath(modelDoc);

            // Planos a exportar: el plano del mismo nombre que la pieza + los que
            // lo referencien (todos, para despiece).
            var ordered = new System.Collections.Generic.List<string>();
            // The drawing with the same name as the model goes first. Referencing drawings follow
            // in sorted order, and a case-insensitive check skips the same-name file so it is not
            // listed twice.
            string sameName = string.IsNullOrWhiteSpace(path) ? string.Empty : Path.ChangeExtension(path, ".slddrw");
            if (!string.IsNullOrEmpty(sameName) && File.Exists(sameName))
                ordered.Add(sameName);
            foreach (string f in FindDrawingsReferencingModel(app, path, partNumber))
                if (!ordered.Contains(f, StringComparer.OrdinalIgnoreCase))
                    ordered.Add(f);

            var exports = new System.Collections.Generic.List<DrawingExport>();
            // A drawing is generated only when no existing drawing was found. When existing
            // drawings all fail to export, no new one is generated.
            if (ordered.Count == 0)
            {
                // Fallback: sin plano, se intenta generar uno nuevo desde el modelo.
                var newDraw = ExportOneDrawing(app, modelDoc, partNumber, config,
                    wantPdf, wantEdit, null, partNumber);
                if (newDraw != null) exports.Add(newDraw);
            }
            else
            {
                foreach (string existing in ordered)
                {
                    string name = Path.GetFileNameWithoutExtension(existing);
                    var drawing = ExportOneDrawing(app, modelDoc, partNumber, config,
                        wantPdf, wantEdit, existing, name);
                    if (drawing != null) exports.Add(drawing);
                }
            }

            // The result is null rather than an empty list, so callers test for null only.
            return exports.Count > 0 ? exports : null;
        }

        /// <summary>
        /// Exporta el plano del ENSAMBLAJE como PDF (mismo criterio que las
        /// piezas: &lt;ensamblaje&gt;.slddrw, o el plano que referencie al
        /// ensamblaje).
        /// </summary>
        private static string ExportAssemblyDrawingPdf(object swAppDyn, object swModelDyn, string assemblyPartNumber)
        {
            var app = swAppDyn as ISldWorks;
            var swModel = swModelDyn as IModelDoc2;
            if (app == null || swModel == null) return null;

            // Cache POR EJECUCIÓN: el plano del ensamblaje se exporta UNA vez
            // por ensamblaje y se reutiliza.
            string rawPath = GetSafePath(swModel);
            if (string.IsNullOrWhiteSpace(rawPath)) return null;
            string key = "ASM::" + rawPath;
            // A cached null is returned too, so an assembly with no drawing, or a failed export,
            // is not retried in the same run.
            if (_drawingCache.TryGetValue(key, out var cached))
                return cached?.FirstOrDefault()?.Pdf;

            string samePath = Path.ChangeExtension(rawPath, ".slddrw");
            string existing = null;
            // The same-name drawing wins even when other drawings also reference the assembly.
            if (File.Exists(samePath)) existing = samePath;
            else
            {
                var found = FindDrawingsReferencingModel(app, rawPath, assemblyPartNumber);
                // With several candidates, the first one in case-insensitive file-name order is
                // used. This makes the choice repeatable.
                if (found.Count == 1)
                    existing = found[0];
                else if (found.Count > 1)
                {
                    LogDiagnostic($"PDF[{assemblyPartNumber}]: varios planos referencian al ensamblaje; se usa '{Path.GetFileName(found[0])}'.");
                    existing = found[0];
                }
            }

            DrawingExport ex = null;
            if (existing != null)
                ex = ExportOneDrawing(app, swModel, assemblyPartNumber,
                    string.Empty, true, false, existing, Path.GetFileNameWithoutExtension(existing));
            else
                LogDiagnostic($"PDF[{assemblyPartNumber}]: el ensamblaje no tiene plano.");

            // A null result is also cached, so later calls return null without opening the drawing
            // again.
            _drawingCache[key] = ex == null ? null : new System.Collections.Generic.List<DrawingExport> { ex };
            return ex?.Pdf;
        }

        /// <summary>
        /// Exporta UN plano. Si existingPath es no nulo se abre ese .slddrw (caso
        /// de uso: pieza con plano existente); si no, se genera uno nuevo desde
        /// el modelo (caso sin plano).
        /// Retorna null si no queda ningún artefacto generado.
        /// </summary>
        private static DrawingExport ExportOneDrawing(
            ISldWorks app, object modelDoc, string partNumber,
            string config, bool wantPdf, bool wantEdit, string existingPath, string drawingName)
        {
            var swModel = modelDoc as IModelDoc2;
            if (swModel == null) return null;

            string tempDir = Path.GetTempPath();
            // One GUID-based base name is shared by the PDF, DWG and SLDDRW temporaries. The
            // finally block can then delete all three by name.
            string tempBase = Path.Combine(tempDir, $"{string.Join("_", partNumber.Split(Path.GetInvalidFileNameChars()))}_{Guid.NewGuid():N}");
            string tempPdf = tempBase + ".pdf";
            string tempDwg = tempBase + ".dwg";
            string tempDrw = tempBase + ".slddrw";
            bool usedExisting = false;
            string path = GetSafePath(modelDoc);
            string openPath = existingPath ?? string.Empty;

            IModelDoc2 drw = null;
            bool wasOpen = false;
            string prevConfig = string.Empty;
            bool switched = false;
            try
            {
                int err = 0, warn = 0;
                if (!string.IsNullOrEmpty(openPath) && File.Exists(openPath))
                {
                    drw = app.GetOpenDocumentByName(openPath) as IModelDoc2;
                    // wasOpen records whether the user already had the drawing open. Only drawings
                    // opened or created here are closed afterwards.
                    wasOpen = drw != null;
                    if (drw == null)
                        drw = app.OpenDoc6(openPath, (int)swDocumentTypes_e.swDocDRAWING,
                            (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly),
                            "", ref err, ref warn);
                    // usedExisting is set even when opening failed. A null drw still ends the
                    // method early below.
                    usedExisting = true;
                    LogDiagnostic($"PDF[{partNumber}]: plano existente '{Path.GetFileName(openPath)}' " +
                                  $"{(drw != null ? "abierto" : $"NO se pudo abrir (errores={err})")}.");
                }
                else
                {
                    // Sin plano: se genera uno nuevo desde el modelo. Se trabaja
                    // sobre la configuración seleccionada (activándola mientras
                    // dura el export).
                    if (!string.IsNullOrWhiteSpace(config))
                    {
                        prevConfig = (swModel.GetActiveConfiguration() as IConfiguration)?.Name ?? string.Empty;
                        if (!string.Equals(prevConfig, config, StringComparison.OrdinalIgnoreCase))
                            switched = swModel.ShowConfiguration2(config);
                    }
                    string templatePath = app.GetUserPreferenceStringValue(
                        (int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing) ?? string.Empty;
                    // The size is A3 landscape in metres (0.42 x 0.297), matching the paper-size
                    // constant.
                    drw = app.NewDocument(templatePath,
                        (int)swDwgPaperSizes_e.swDwgPaperA3size, 0.42, 0.297) as IModelDoc2;

                    if (drw is IDrawingDoc drwDoc)
                    {
                        // Escala automática: SolidWorks crea la vista con 1:1 sea cual sea la
                        // pieza y ZoomToFit no reduce la escala, así que piezas grandes se
                        // imprimían a 1:1 en una hoja A3. Se calcula la escala estándar más
                        // grande que quepa en el área de dibujo de la plantilla (hoja A3
                        // apaisada = 0,30 x 0,16 m).
                        string scaleText = "(escala por defecto)";
                        try
                        {
                            // The scale is set before the views are created, so the views are
                            // placed at that scale. Assemblies have no part box and keep the
                            // default scale.
                            if (swModel is IPartDoc part
                                && part.GetPartBox(true) is double[] box && box.Length >= 6)
                            {
                                double dx = Math.Abs(box[3] - box[0]);
                                double dy = Math.Abs(box[4] - box[1]);
                                double dz = Math.Abs(box[5] - box[2]);
                                // The three views are laid out with the front width plus side
                                // depth, and the front height plus top depth. Example: a box of
                                // 0.5 x 0.2 x 0.1 m gives 0.30/0.6 = 0.5 and 0.16/0.3 = 0.533, so
                                // maxScale is 0.5 and 1:2 is chosen. The 1e-6 floor avoids
                                // dividing by zero for a degenerate box.
                                double maxScale = Math.Min(0.30 / Math.Max(dx + dz, 1e-6),
                                                           0.16 / Math.Max(dy + dz, 1e-6));
                                (double num, double den) = new[] {
                                        (10d, 1d), (5d, 1d), (2d, 1d), (1d, 1d), (1d, 2d),
                                        (1d, 2.5), (1d, 5d), (1d, 10d), (1d, 20d), (1d, 50d),
                                        (1d, 100d) }
                                    .FirstOrDefault(sc => sc.Item1 / sc.Item2 <= maxScale);
                                // When even 1:100 is too large, FirstOrDefault returns (0, 0). The
                                // fallback then forces 1:100 so the sheet scale is never zero.
                                if (num == 0) (num, den) = (1d, 100d);
                                if (drwDoc.GetCurrentSheet() is Sheet sheet)
                                {
                                    sheet.SetScale(num, den, false, false);
                                    scaleText = $"{num:0.##}:{den:0.##}";
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogDiagnostic($"PDF[{partNumber}]: no se pudo ajustar la escala: {e.Message}");
                        }

                        bool createdViews = drwDoc.Create1stAngleViews(path);

                        // Cotas del modelo importadas a las vistas del plano.
                        try
                        {
                            var imported = drwDoc.InsertModelAnnotations3(
                                (int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel,
                                8,
                                true, false, false, false);
                            LogDiagnostic($"PDF[{partNumber}]: cotas del modelo importadas: {(imported as Array)?.Length ?? 0}.");
                        }
                        catch (Exception e)
                        {
                            LogDiagnostic($"PDF[{partNumber}]: no se pudieron importar las cotas del modelo: {e.Message}");
                        }

                        // Nota de identificación: referencia y datos de la pieza
                        // (material, espesor y dimensiones de su caja).
                        try
                        {
                            var lines = new System.Collections.Generic.List<string> { partNumber };
                            // Both properties are read from the selected configuration first and
                            // then from the document. A property that is missing simply omits its
                            // line.
                            string material = GetSafeModelProperty(swModel, "Material", config);
                            string espesor = GetSafeModelProperty(swModel, "Espesor", config);
                            if (!string.IsNullOrWhiteSpace(material)) lines.Add("Material: " + material);
                            if (!string.IsNullOrWhiteSpace(espesor)) lines.Add("Espesor: " + espesor + " mm");
                            if (swModel is IPartDoc partDoc
                                && partDoc.GetPartBox(true) is double[] b && b.Length >= 6)
                            {
                                // Dimensiones de la caja, de mayor a menor.
                                var dims = new[]
                                {
                                    Math.Abs(b[3] - b[0]),
                                    Math.Abs(b[4] - b[1]),
                                    Math.Abs(b[5] - b[2]),
                                }.OrderByDescending(d => d)
                                 .Select(d => (d * 1000).ToString("0.#",
                                     System.Globalization.CultureInfo.InvariantCulture));
                                lines.Add("Dimensiones: " + string.Join(" x ", dims) + " mm");
                            }
                            string noteText = string.Join("\n", lines);
                            var note = drw.InsertNote(noteText) as INote;
                            if (note?.GetAnnotation() is IAnnotation ann)
                                ann.SetPosition2(0.02, 0.277, 0);
                        }
                        catch (Exception e)
                        {
                            LogDiagnostic($"PDF[{partNumber}]: no se pudo añadir la nota de identificación: {e.Message}");
                        }

                        // Zoom runs last, after the views, dimensions and note exist.
                        drw.ViewZoomtofit2();
                        LogDiagnostic($"PDF[{partNumber}]: no hay plano existente; " +
                                      $"plano generado con plantilla '{templatePath}', escala {scaleText} (vistas creadas: {createdViews}).");
                    }
                    else
                    {
                        LogDiagnostic($"PDF[{partNumber}]: no se pudo crear un plano nuevo " +
                                      $"(plantilla de plano por defecto: '{templatePath}').");
                        // A document that is not a drawing is treated as a failure. It stays null
                        // and is neither exported nor closed.
                        drw = null;
                    }
                }

                if (drw == null) return null;

                var export = new DrawingExport { Name = drawingName };
                // The same err, warn and opts variables are passed to every save, so each save can
                // see values left by the previous one.
                int opts = (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy);
                if (wantPdf)
                    export.Pdf = SaveAsThenReadBase64(drw, tempPdf, "PDF", partNumber, ref err, ref warn, ref opts);
                if (wantEdit)
                {
                    export.Dwg = SaveAsThenReadBase64(drw, tempDwg, "DWG", partNumber, ref err, ref warn, ref opts);
                    // Si el plano existe, se adjunta el .slddrw real tal cual (nativo
                    // de SolidWorks: más fiel que re-guardar). Si se generó uno nuevo,
                    // se guarda el recién creado.
                    export.Slddrw = usedExisting && File.Exists(existingPath)
                        ? Convert.ToBase64String(File.ReadAllBytes(existingPath))
                        : SaveAsThenReadBase64(drw, tempDrw, "SLDDRW", partNumber, ref err, ref warn, ref opts);
                }
                // The export is returned only if at least one format produced data. Otherwise the
                // result is null.
                return export.Pdf != null || export.Dwg != null || export.Slddrw != null ? export : null;
            }
            catch (Exception e)
            {
                LogDiagnostic($"PDF[{partNumber}]: error: {e.Message}");
            }
            finally
            {
                // The drawing is closed before the configuration is restored, because a generated
                // drawing still displays the switched configuration.
                if (drw != null && !wasOpen)
                {
                    try { app.CloseDoc(drw.GetTitle()); }
                    catch { /* ya cerrado o en otro proceso */ }
                }
                if (switched && !string.IsNullOrWhiteSpace(prevConfig))
                {
                    try { swModel.ShowConfiguration2(prevConfig); }
                    catch { /* si no se puede, se dejará la configuración actual */ }
                }
                // All three temporary names are cleaned up, including formats that were never
                // requested, because deleting a file that does not exist is skipped.
                foreach (var file in new[] { tempPdf, tempDwg, tempDrw })
                {
                    try { if (File.Exists(file)) File.Delete(file); }
                    catch { /* temporal, no importa */ }
                }
            }
            // This is reached only after an exception.
            return null;
        }
        /// <summary>
        /// Guarda una copia del plano con el formato que indica la extensión de path y la devuelve
        /// en Base64; null si no se generó el fichero o está vacío.
        /// </summary>
        private static string SaveAsThenReadBase64(IModelDoc2 drw, string path, string label,
            string partNumber, ref int err, ref int warn, ref int opts)
        {
            try
            {
                bool ok = drw.Extension.SaveAs(path,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion, opts, null, ref err, ref warn);
                LogDiagnostic($"{label}[{partNumber}]: SaveAs devolvió {ok} (errores={err}, avisos={warn}); " +
                              $"fichero existe: {File.Exists(path)}");
                if (File.Exists(path) && new FileInfo(path).Length > 0)
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    LogDiagnostic($"{label}[{partNumber}]: exportado correctamente ({bytes.Length} bytes).");
                    return Convert.ToBase64String(bytes);
                }
                LogDiagnostic($"{label}[{partNumber}]: no se generó ningún fichero {label}.");
            }
            catch (Exception e)
            {
                LogDiagnostic($"{label}[{partNumber}]: error: {e.Message}");
            }
            return null;
        }
        /// <summary>
        /// Lee una propiedad personalizada del modelo: primero la de la
        /// configuración indicada, luego la del documento y, como último
        /// recurso, CustomInfo2 por enlace dinámico.
        /// </summary>
        private static string GetSafeModelProperty(object rawModelDoc, string propName, string configName = "")
        {
            // With no model, an empty string is returned, never null. Every path in this method
            // returns either a trimmed value or an empty string.
            if (rawModelDoc == null) return string.Empty;

            // 1) Propiedades específicas de una CONFIGURACIÓN y propiedades del
            //    documento. Cada capa se prueba por separado: si la configuración
            //    no define la propiedad, se usa la del documento.
            if (rawModelDoc is IModelDoc2 mdoc)
            {
                // 1a) Configuración indicada: el gestor de propiedades de la
                //     configuración y, después, su CustomInfo2.
                if (!string.IsNullOrWhiteSpace(configName))
                {
                    try
                    {
                        var ext = mdoc.Extension;
                        // An empty configuration name in 1b selects the document-level property
                        // manager.
                        var pm = ext?.get_CustomPropertyManager(configName);
                        if (pm != null)
                        {
                            // The resolved value is tried first, because a property holding an
                            // expression would otherwise return the expression instead of its
                            // result.
                            pm.Get4(propName, false, out string valOut, out string resValOut);
                            // Primero el valor RESUELTO, luego el crudo.
                            if (!string.IsNullOrWhiteSpace(resValOut)) return resValOut.Trim();
                            if (!string.IsNullOrWhiteSpace(valOut)) return valOut.Trim();
                        }
                    }
                    catch { /* propiedad ausente en esta configuración */ }
                    // CustomInfo2 is tried even when the manager found nothing, as a second source
                    // for the same configuration.
                    try
                    {
                        string cfgVal = mdoc.get_CustomInfo2(configName, propName);
                        if (!string.IsNullOrWhiteSpace(cfgVal)) return cfgVal.Trim();
                    }
                    catch { /* configuración no existente */ }
                }

                // 1b) Propiedades del documento (sin configuración).
                try
                {
                    var ext = mdoc.Extension;
                    var pm = ext?.get_CustomPropertyManager("");
                    if (pm != null)
                    {
                        pm.Get4(propName, false, out string valOut, out string resValOut);
                        if (!string.IsNullOrWhiteSpace(resValOut)) return resValOut.Trim();
                        if (!string.IsNullOrWhiteSpace(valOut)) return valOut.Trim();
                    }
                }
                catch { /* propiedad ausente en el documento */ }
                try
                {
                    string docVal = mdoc.get_CustomInfo2("", propName);
                    if (!string.IsNullOrWhiteSpace(docVal)) return docVal.Trim();
                }
                catch { /* documento sin propiedades */ }
            }

            // 2) Fallback: enlace dinámico, mismo criterio configuración
            //    → documento.
            try
            {
                // The late-bound path is also used for IModelDoc2 objects whose typed calls all
                // gave blank values.
                dynamic dyn = rawModelDoc;
                if (!string.IsNullOrWhiteSpace(configName))
                {
                    try
                    {
                        // This is the indexed-property form of CustomInfo2, which has to be
                        // written this way under late binding.
                        string r = (string)dyn.CustomInfo2[configName, propName];
                        if (!string.IsNullOrWhiteSpace(r)) return r.Trim();
                    }
                    catch { /* propiedad/configuración ausente */ }
                }
                string d = (string)dyn.CustomInfo2["", propName];
                if (!string.IsNullOrWhiteSpace(d)) return d.Trim();
            }
            catch { /* no CustomInfo2 en este binding */ }

            return string.Empty;
        }
    }
}
