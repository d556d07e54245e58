/*
 * Builds a nested bill-of-materials payload from the active SolidWorks assembly, along with its
 * attachments. ExtractBomFromActiveSolidWorks resets the shared export caches and rejects anything
 * that is not an assembly. It then hands the root model to ExtractAssemblyTree with a fresh
 * visited set and an empty part cache. ExtractAssemblyTree reads the assembly's own number,
 * description, supply type and custom properties, and walks its visible children. Repeat
 * occurrences are merged into one ComponentPayload with a quantity, and each distinct subassembly
 * is recursed into to fill SubBoms. Sheet-metal DXF, STEP and drawing results are cached by file
 * and configuration, so a part seen again anywhere in the tree reuses its earlier work.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.Base.Attributes;
using System.ComponentModel;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Newtonsoft.Json;

namespace Cad2OdooAddIn {
    public partial class OdooSyncAddIn : SwAddInEx {
        /// <summary>
        /// Walks the active assembly from its active configuration into one payload; each run starts
        /// with empty export caches. A document that is not an assembly gives null.
        /// </summary>
        private static BomPayload? ExtractBomFromActiveSolidWorks(ISldWorks swApp, IModelDoc2 swModel, Action<string>? progress) {
            // The clears run before the type check, so even a call that returns null wipes the
            // previous run's results. _dxfFailures then holds only the part numbers from this run
            // that got no DXF.
            _dxfFailures.Clear();
            _dxfCache.Clear();
            _stepCache.Clear();
            _drawingCache.Clear();
            _drawingIndex.Clear();
            // Only assemblies are walked; parts and drawings return null before any configuration
            // or component is read.
            if (GetDocumentType(swModel) != (int)swDocumentTypes_e.swDocASSEMBLY) return null;

            // With no active configuration this is an empty string, and that empty name is passed
            // on to every helper as the configuration.
            string configName = (swModel.GetActiveConfiguration() as IConfiguration)?.Name ?? string.Empty;
            // The root's fallback part number is the file name without its extension, so a path
            // ending in "Frame.SLDASM" gives "Frame".
            string fileName = System.IO.Path.GetFileNameWithoutExtension(GetSafePath(swModel));
            // A document that has never been saved has no path, so its title is used instead.
            if (string.IsNullOrWhiteSpace(fileName)) fileName = GetSafeTitle(swModel);
            // Part cache keyed by file path (or part number) plus "::" plus the referenced
            // configuration, ignoring case. It is passed down through every recursion, so a part
            // used in several subassemblies is exported only once per run.
            var partCache = new Dictionary<string, (bool IsSheetMetal, string? DxfBase64, string? DxfFilename, Dictionary<string, string>? CustomProps, string? StepBase64, List<DrawingExport>? Drawings)>(StringComparer.OrdinalIgnoreCase);
            // A null component together with isRoot true makes the walk start from the root
            // component of the active configuration rather than from an occurrence.
            return ExtractAssemblyTree(null, swModel, configName, fileName, null, null, swApp,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase), partCache, progress, isRoot: true);
        }

        /// <summary>
        /// Builds the payload for one assembly level. comp is the occurrence in the parent (null at
        /// the root), and swModel is its document, which may be null when the child could not be
        /// loaded. The fallback values are what the parent already resolved for this component. It
        /// returns a payload even when parts of the walk fail, because each failing read is
        /// swallowed and the field is left empty.
        /// </summary>
        private static BomPayload ExtractAssemblyTree(
            dynamic comp, 
            dynamic swModel, 
            string? configName, 
            string? fallbackPartNumber, 
            string? fallbackDesc, 
            string? fallbackTipoAprov,
            dynamic swApp,
            HashSet<string> visitedAssemblies,
            Dictionary<string, (bool IsSheetMetal, string? DxfBase64, string? DxfFilename, Dictionary<string, string>? CustomProps, string? StepBase64, List<DrawingExport>? Drawings)> partCache,
            Action<string>? statusCallback = null,
            bool isRoot = true) {
            
            // Get true document path for loops detection
            string docPath = string.Empty;
            // docPath is the identity this level registers in visitedAssemblies. The model's path
            // is preferred, and the occurrence's path is used when the model is null or has no
            // path.
            try {
                if (swModel != null) docPath = GetSafePath(swModel);
            } catch {}
            if (string.IsNullOrEmpty(docPath) && comp != null) {
                try { docPath = (string)comp.GetPathName() ?? string.Empty; } catch {}
            }

            // The parent-supplied number is only a fallback, used when the helper finds nothing
            // better on the component or model.
            string partNumber = GetComponentPartNumber(comp, swModel, configName, fallbackPartNumber);
            // The description falls back to the parent's description, and failing that to the part
            // number itself.
            string description = GetComponentDescription(comp, swModel, configName, !string.IsNullOrWhiteSpace(fallbackDesc) ? fallbackDesc : partNumber);

            // Obtener Tipo Aprovisionamiento: Config -> Model -> Nombre archivo -> Default
            string tipoAprov = GetComponentTipoAprovisionamiento(swModel, configName, isAssembly: true);
            // When the model yields no supply type, the value the parent resolved for this
            // component is kept; at the root that fallback is null.
            if (string.IsNullOrWhiteSpace(tipoAprov)) {
                tipoAprov = fallbackTipoAprov;
            }

            // Propiedades personalizadas a nivel de modelo (configuración actual): se envían en BomPayload.CustomProperties
            Dictionary<string, string>? asmCustomProps = null;
            if (swModel != null) {
                // Each call sits in its own try, so a failure while writing the supply-type
                // property does not stop the custom properties from being read.
                try { EnsureTipoAprovisionamientoOnModel(swModel as IModelDoc2); } catch {}
                try { asmCustomProps = (Dictionary<string, string>?)GetAllModelCustomProperties(swModel, configName); } catch {}
            }

            // Generate image thumbnail base64 for the top-level assembly
            string? imageBase64 = null;
            // Only the top level gets a preview image; nested BOMs always leave ImageBase64 null.
            if (swModel != null && isRoot) {
                if (statusCallback != null) statusCallback.Invoke($"Generando vista previa del ensamblaje '{partNumber}'...");
                try {
                    imageBase64 = (string?)CaptureModelImageBase64(swApp, swModel, docPath, configName);
                } catch {}
            }
            
            // Buscar componentes hijos
            if (statusCallback != null) statusCallback.Invoke($"Extrayendo componentes de '{partNumber}'...");
            // The root reads its children from the active configuration's root component. Nested
            // levels ask the helper for the occurrence's children in the referenced configuration.
            object[] children = (swModel != null && isRoot)
                ? (object[])GetChildrenComponents(GetRootComponent(GetActiveConfiguration(swModel)), swModel)
                : (object[])GetSubComponentChildren(comp, swModel, configName);

            // uniqueComps collapses occurrences that share part number and configuration into one
            // row whose Quantity counts them. subBoms collects one payload per distinct
            // subassembly expanded here.
            var uniqueComps = new Dictionary<string, ComponentPayload>(StringComparer.OrdinalIgnoreCase);
            var subBoms = new List<BomPayload>();

            // This set is local to the level, so a subassembly used three times here is counted
            // three times but expanded only once.
            var processedOccurrences = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The identity is added before the children are walked and removed in the finally
            // block. The visited set therefore holds only the current chain of ancestors, and the
            // same subassembly under different parents is still expanded under each of them.
            string currentAsmId = !string.IsNullOrEmpty(docPath) ? docPath : partNumber;
            visitedAssemblies.Add(currentAsmId);
            try {
            foreach (dynamic child in children) {
                if (child == null) continue;
                // Suppressed, excluded-from-BOM and envelope components are skipped. Each check
                // has its own try, so a property that throws on one child does not stop the other
                // checks.
                try { if ((bool)child.IsSuppressed()) continue; } catch {} // omitidos
                try { if ((int)child.GetSuppression2() == 0) continue; } catch {}
                try { if (child.ExcludeFromBOM) continue; } catch {}
                try { if (child.IsEnvelope()) continue; } catch {}

                string childPath = string.Empty;
                try { childPath = (string)child.GetPathName() ?? string.Empty; } catch {}
                string childName = string.Empty;
                try { childName = (string)child.Name2 ?? string.Empty; } catch {}
                // The file name is preferred over the instance name. The instance name is cleaned
                // only when the occurrence has no path, and the placeholder is used when both come
                // back empty.
                string resolvedChildName = !string.IsNullOrEmpty(childPath) ? System.IO.Path.GetFileNameWithoutExtension(childPath) : CleanComponentName(childName);
                if (string.IsNullOrWhiteSpace(resolvedChildName)) resolvedChildName = "COMPONENTE_DESCONOCIDO";

                if (statusCallback != null) statusCallback.Invoke($"Procesando: {resolvedChildName}...");

                // Ensure document opened to read custom properties
                object? doc = null;
                // A null document usually means the component is not loaded in memory; the next
                // block tries to load it.
                try { doc = child.GetModelDoc2(); } catch {}
                
                // Si ModelDoc es nulo, intentamos resolver el componente para que cargue su documento
                if (doc == null) {
                    try {
                        // Changing the suppression state alters the component in the open assembly
                        // as a side effect. If either call throws, doc stays null and the child is
                        // handled from its path and name only.
                        child.SetSuppression2(2);
                        doc = child.GetModelDoc2();
                    } catch { }
                }

                // Revisar archivo en disco si ModelDoc sigue nulo o en caso de no poder abrirlo activamente
                string childRefConfig = string.Empty;
                // The configuration this occurrence uses drives the part number suffix, both
                // deduplication keys and every export cache key.
                try { childRefConfig = (string)child.ReferencedConfiguration ?? string.Empty; } catch {}

                int docType = 0;
                if (doc != null) {
                    // With a loaded model, the document's own type wins over the file extension.
                    docType = GetDocumentType(doc);
                } else if (!string.IsNullOrEmpty(childPath)) {
                    // With no loaded model, the type is guessed from the file extension. 0 means
                    // unknown, which is treated as a part unless the component has children.
                    if (childPath.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase)) docType = (int)swDocumentTypes_e.swDocASSEMBLY;
                    else if (childPath.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase)) docType = (int)swDocumentTypes_e.swDocPART;
                }

                // Verificar si tiene hijos independientemente de la extensión/tipo resuelto
                object? subChildren = null;
                try { subChildren = child.GetChildren(); } catch {}
                // Children count whether they come back as an object array or any other non-empty
                // array. A component with children is treated as an assembly even if its type
                // reads as a part.
                bool hasChildren = subChildren is object[] asm && asm.Length > 0 ||
                                   subChildren is Array arr && arr.Length > 0;

                // Verificar si es Subconjunto (Assembly)
                if (docType == (int)swDocumentTypes_e.swDocASSEMBLY || hasChildren || childPath.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase)) {
                    // This is the assembly branch. An unloaded child whose path ends in .sldasm
                    // still lands here, because the path test does not depend on doc.
                    string childPartNum = GetComponentPartNumber(child, doc, childRefConfig, resolvedChildName);
                    // Si la configuración referenciada difiere del nombre base, mostramos "BASE - Configuracion"
                    if (!string.IsNullOrWhiteSpace(childRefConfig) && !childRefConfig.Equals("Default", StringComparison.OrdinalIgnoreCase) && !childRefConfig.Equals("Predeterminado", StringComparison.OrdinalIgnoreCase)) {
                        // The suffix is added only when no distinct part number was found. For
                        // example, file "Bracket" in configuration "Long" becomes "Bracket -
                        // Long", while "Default" or "Predeterminado" keep the plain name.
                        if (string.Equals(childPartNum, resolvedChildName, StringComparison.OrdinalIgnoreCase)) {
                            childPartNum = $"{resolvedChildName} - {childRefConfig}";
                        }
                    }
                    string childDesc = GetComponentDescription(child, doc, childRefConfig, childPartNum);
                    string childTipoAprov = GetComponentTipoAprovisionamiento(doc, childRefConfig, isAssembly: true);
                    if (doc != null) {
                        try { EnsureTipoAprovisionamientoOnModel(doc as IModelDoc2); } catch {}
                    }

                    // With a configuration, the key looks like "Bracket - Long::Long"; without
                    // one, it is just the part number.
                    string uniqueCompKey = !string.IsNullOrWhiteSpace(childRefConfig) ? childPartNum + "::" + childRefConfig : childPartNum;
                    if (uniqueComps.TryGetValue(uniqueCompKey, out var existingComp)) {
                        // A repeat occurrence only raises the count; the description and
                        // properties of the first occurrence are kept.
                        existingComp.Quantity += 1;
                    } else {
                        // Subensamblado/pieza: propiedades personalizadas a nivel de modelo (configuración de la pieza)
                        Dictionary<string, string>? compCustomProps = null;
                        if (doc != null) { try { compCustomProps = GetAllModelCustomProperties(doc, childRefConfig); } catch {} }
                        // A subassembly row carries no sheet-metal data, image or exports of its
                        // own; its contents go into the sub BOM instead.
                        uniqueComps[uniqueCompKey] = new ComponentPayload {
                            PartNumber = childPartNum,
                            Description = childDesc,
                            Quantity = 1.0,
                            TipoAprovisionamiento = childTipoAprov,
                            ImageBase64 = null,
                            IsSheetMetal = false,
                            DxfBase64 = null,
                            DxfFilename = null,
                            CustomProperties = (compCustomProps != null && compCustomProps.Count > 0) ? compCustomProps : null
                        };
                    }

                    // ¿Ya se desploegó este subensamblado con esta misma configuración?
                    string subUniqueKey = !string.IsNullOrEmpty(childPath)
                        ? childPath + "::" + childRefConfig
                        : childPartNum + "::" + childRefConfig;

                    // This key uses the file path rather than the part number, so two rows with
                    // different numbers from the same file and configuration are expanded once.
                    if (!processedOccurrences.Contains(subUniqueKey)) {
                        processedOccurrences.Add(subUniqueKey);
                        // Determinar el ID a monitorear: Ruta absoluta para piezas externas, partNumber para internas
                        string childIdForMonitoring = !string.IsNullOrEmpty(childPath) ? childPath : childPartNum;
                        // A child that is already an ancestor in the current chain is counted but
                        // not expanded, which stops reference loops.
                        if (!visitedAssemblies.Contains(childIdForMonitoring)) {
                            // Recursión profunda pasándole la referencia del assembly y configuración priorizada
                            try {
                                // doc may be null here, in which case the nested call reads
                                // children from the occurrence. The visited set and part cache are
                                // shared with the nested call. If it throws, the row stays in
                                // Components but no sub BOM is added.
                                BomPayload subBom = ExtractAssemblyTree(child, doc, childRefConfig, childPartNum, childDesc, childTipoAprov, swApp, visitedAssemblies, partCache, statusCallback, isRoot: false);
                                subBoms.Add(subBom);
                            } catch (Exception ex) {
                                if (statusCallback != null) statusCallback.Invoke($"Aviso: Error procesando subensamblaje '{childPartNum}': {ex.Message}");
                            }
                        }
                    }
                } else {
                    // This is the part branch, with the same numbering and configuration-suffix
                    // rules as subassemblies.
                    string childPartNum = GetComponentPartNumber(child, doc, childRefConfig, resolvedChildName);
                    // Si la configuración referenciada difiere del nombre base, mostramos "BASE - Configuracion"
                    if (!string.IsNullOrWhiteSpace(childRefConfig) && !childRefConfig.Equals("Default", StringComparison.OrdinalIgnoreCase) && !childRefConfig.Equals("Predeterminado", StringComparison.OrdinalIgnoreCase)) {
                        if (string.Equals(childPartNum, resolvedChildName, StringComparison.OrdinalIgnoreCase)) {
                            childPartNum = $"{resolvedChildName} - {childRefConfig}";
                        }
                    }
                    string childDesc = GetComponentDescription(child, doc, childRefConfig, childPartNum);
                    
                    // Tipo aprovisionamiento: Configuración -> Modelo -> Nombre de archivo -> Default
                    string childTipoAprov = GetComponentTipoAprovisionamiento(doc, childRefConfig, isAssembly: false);

                    // These stay at their defaults when doc is null, so an unloaded part gets a
                    // row without attachments or custom properties.
                    bool isSheetMetal = false;
                    string? dxfBase64 = null;
                    string? dxfFilename = null;
                    Dictionary<string, string>? customProps = null;
                    string? stepBase64 = null;
                    List<DrawingExport>? drawingsExport = null;

                    if (doc != null) {
                        try { EnsureTipoAprovisionamientoOnModel(doc as IModelDoc2); } catch {}

                        // El chequeo de chapa y la exportación de planos se cachean por archivo + configuración:
                        // una pieza instanciada N veces se procesa una sola vez.
                        string cacheKey = (!string.IsNullOrEmpty(childPath) ? childPath : childPartNum) + "::" + childRefConfig;
                        // A cache hit skips every SolidWorks export below, which makes repeated
                        // instances cheap.
                        if (!partCache.TryGetValue(cacheKey, out var cached)) {
                            // Detectar si es chapa metálica o si tiene configuración de corte guardada
                            try {
                                bool hasCutConfig = !string.IsNullOrEmpty(GetStoredCutConfiguration(doc));
                                // A stored cut configuration forces DXF generation even when the
                                // part is not detected as sheet metal.
                                isSheetMetal = IsSheetMetalPart(doc) || hasCutConfig;
                                if (hasCutConfig) {
                                    LogDiagnostic($"DXF[{childPartNum}]: la pieza tiene configuración de corte guardada; se genera el DXF aunque no se detecte como chapa.");
                                }
                                
                            if (isSheetMetal) {
                                // The cut configuration can differ from the referenced
                                // configuration, and it names both the export and the DXF cache
                                // key.
                                string? cutConfigForName = ResolveCuttingConfiguration(doc, childRefConfig);
                                if (statusCallback != null) statusCallback.Invoke($"Extrayendo desarrollo chapa (DXF): {childPartNum}{(string.IsNullOrEmpty(cutConfigForName) ? "..." : $" [configuración de corte: {cutConfigForName}]...")}");

                                // El DXF se cachea por archivo + configuración de corte para no
                                // re-exportarlo en cada pieza equivalente del mismo conjunto.
                                string dxfCacheKey = (!string.IsNullOrEmpty(childPath) ? childPath : childPartNum) + "::" + cutConfigForName;
                                // Null results are stored too, so a failed export is not attempted
                                // again for the same file and cut configuration.
                                if (!_dxfCache.TryGetValue(dxfCacheKey, out dxfBase64)) {
                                    dxfBase64 = (string?)ExportFlatPatternDxfBase64(swApp, doc, childPartNum, cutConfigForName);
                                    _dxfCache[dxfCacheKey] = dxfBase64;
                                }
                                if (!string.IsNullOrEmpty(dxfBase64)) {
                                    // The file name is built from the final part number, for
                                    // example "Bracket - Long_despliegue.dxf".
                                    dxfFilename = $"{childPartNum}_despliegue.dxf";
                                } else {
                                    // El plugin no aborta por un DXF: se registra y se avisa en el resultado final.
                                    _dxfFailures.Add(childPartNum);
                                    if (statusCallback != null) statusCallback.Invoke($"Aviso: no se pudo generar el DXF de '{childPartNum}'.");
                                }
                            }
                            } catch {}

                            // Las piezas traen los valores de sus propiedades a NIVEL MODELO para la
                            // configuración en uso (las de nivel configuración solo las trae el export de config).
                            try {
                                // The properties are read before the STEP and drawing rules
                                // because both of those decisions are made from them.
                                customProps = GetAllModelCustomProperties(doc, childRefConfig);
                            } catch {}

                            // STEP se filtra por propiedades del archivo, no por el nombre en el BOM
                            // (víctimas de renombrado manual). Cacheado por archivo + configuración.
                            try {
                                // The configured property list is used only to explain in the log
                                // why no STEP was produced; ShouldExportStep makes the actual
                                // decision.
                                List<string> stepPropsLog = GetStepProperties();
                                if (stepPropsLog.Count == 0)
                                    LogDiagnostic($"STEP[{childPartNum}]: ninguna regla pide STEP (propiedades configuradas: 0).");
                                else if (!ShouldExportStep(customProps))
                                    LogDiagnostic($"STEP[{childPartNum}]: no se exporta; la pieza no tiene valor en {string.Join(", ", stepPropsLog)}.");
                                if (ShouldExportStep(customProps)) {
                                    if (statusCallback != null) statusCallback.Invoke($"Exportando STEP: {childPartNum}...");
                                    string stepCacheKey = (!string.IsNullOrEmpty(childPath) ? childPath : childPartNum) + "::" + childRefConfig;
                                    // STEP results, including null, are cached per file and
                                    // configuration across the whole run.
                                    if (!_stepCache.TryGetValue(stepCacheKey, out stepBase64)) {
                                        stepBase64 = ExportStepBase64(doc, childPartNum, childRefConfig);
                                        _stepCache[stepCacheKey] = stepBase64;
                                    }
                                }
                            } catch (Exception stepEx) {
                                LogDiagnostic($"STEP[{childPartNum}]: error inesperado: {stepEx.Message}");
                            }

                            // Planos de plegado/despiece: solo si la regla pide PDF o PLANO y la pieza
                            // tiene el valor correspondiente. Cacheado por archivo+config+flags.
                            try {
                                // Each flag needs both a non-empty rule list and a matching value
                                // on the part.
                                bool wantPdf = GetPdfProperties().Count > 0 && ShouldExportPdf(customProps);
                                bool wantDrawingEdit = GetDrawingEditProperties().Count > 0 && ShouldExportDrawingEdit(customProps);
                                if (wantPdf || wantDrawingEdit) {
                                    if (statusCallback != null) statusCallback.Invoke($"Exportando plano: {childPartNum}...");
                                    // The flags are part of the key, for example
                                    // "…Bracket.SLDPRT::Long::True::False", so a request with
                                    // different options exports again.
                                    string drawingCacheKey = $"{(!string.IsNullOrEmpty(childPath) ? childPath : childPartNum)}::{childRefConfig}::{wantPdf}::{wantDrawingEdit}";
                                    if (!_drawingCache.TryGetValue(drawingCacheKey, out drawingsExport)) {
                                        drawingsExport = (List<DrawingExport>?)ExportDrawingFiles(swApp, doc, childPartNum, childRefConfig, wantPdf, wantDrawingEdit);
                                        _drawingCache[drawingCacheKey] = drawingsExport;
                                    }
                                }
                            } catch (Exception drwEx) {
                                LogDiagnostic($"PDF[{childPartNum}]: error inesperado: {drwEx.Message}");
                            }

                            // The entry is stored after all three export steps, whatever each
                            // produced, so later instances reuse even partial or empty results.
                            partCache[cacheKey] = (isSheetMetal, dxfBase64, dxfFilename, customProps, stepBase64, drawingsExport);
                        } else {
                            // A cache hit copies every stored value, including a null DXF or STEP
                            // from a failed export.
                            isSheetMetal = cached.IsSheetMetal;
                            dxfBase64 = cached.DxfBase64;
                            dxfFilename = cached.DxfFilename;
                            customProps = cached.CustomProps;
                            stepBase64 = cached.StepBase64;
                            drawingsExport = cached.Drawings;
                        }
                    }

                    // This uses the same key formula as the assembly branch, so occurrences of one
                    // part and configuration across this level merge into a single row.
                    string uniqueCompKey = !string.IsNullOrWhiteSpace(childRefConfig) ? childPartNum + "::" + childRefConfig : childPartNum;
                    if (uniqueComps.TryGetValue(uniqueCompKey, out var existingComp)) {
                        // Each merged occurrence adds exactly 1 to Quantity.
                        existingComp.Quantity += 1;
                        // Actualizar tipo aprov si el existente estaba vacío
                        if (string.IsNullOrWhiteSpace(existingComp.TipoAprovisionamiento) && !string.IsNullOrWhiteSpace(childTipoAprov)) {
                            existingComp.TipoAprovisionamiento = childTipoAprov;
                        }
                        // Una misma pieza puede aparecer en varios subensamblados: se conservan los
                        // adjuntos más completos encontrados (la 1ª instancia puede no haber tenido config. en uso).
                        if (!existingComp.IsSheetMetal && isSheetMetal) {
                            existingComp.IsSheetMetal = true;
                            existingComp.DxfBase64 = dxfBase64;
                            existingComp.DxfFilename = dxfFilename;
                        }
                        if (existingComp.StepBase64 == null && stepBase64 != null) {
                            existingComp.StepBase64 = stepBase64;
                            // The STEP file name follows the current occurrence's part number, for
                            // example "Bracket.step".
                            existingComp.StepFilename = $"{childPartNum}.step";
                        }
                        if (existingComp.Drawings == null && drawingsExport != null) {
                            existingComp.Drawings = drawingsExport;
                        }
                        if (existingComp.CustomProperties == null && customProps != null && customProps.Count > 0) {
                            existingComp.CustomProperties = customProps;
                        }
                    } else {
                        // An empty supply type is stored as null here, whereas assembly rows keep
                        // whatever the helper returned.
                        uniqueComps[uniqueCompKey] = new ComponentPayload {
                            PartNumber = childPartNum,
                            Description = childDesc,
                            Quantity = 1.0,
                            TipoAprovisionamiento = !string.IsNullOrWhiteSpace(childTipoAprov) ? childTipoAprov : null,
                            ImageBase64 = null,
                            IsSheetMetal = isSheetMetal,
                            DxfBase64 = dxfBase64,
                            DxfFilename = dxfFilename,
                            StepBase64 = stepBase64,
                            StepFilename = stepBase64 != null ? $"{childPartNum}.step" : null,
                            Drawings = drawingsExport,
                            // Propiedades personalizadas de la configuración de la pieza en uso
                            CustomProperties = (customProps != null && customProps.Count > 0) ? customProps : null
                        };
                    }
                }
            }
            } finally {
                // Removal in finally keeps the ancestor chain correct even when a child throws
                // partway through the loop.
                visitedAssemblies.Remove(currentAsmId);
            }

            // Plano del ensamblaje (PDF, adjunto product_assembly_pdf_add). La opción PDF
            // de la regla controla tanto la pieza como el ensamblaje. Cacheado por archivo.
            string? asmPdfBase64 = null;
            try {
                // This is attempted for every level, including nested ones whose model is null.
                // Any exception is logged and leaves PdfBase64 null.
                asmPdfBase64 = (string?)ExportAssemblyDrawingPdf(swApp, swModel, partNumber);
            } catch (Exception asmPdfEx) {
                LogDiagnostic($"PDF[{partNumber}]: error inesperado con el plano del ensamblaje: {asmPdfEx.Message}");
            }

            // Empty custom properties and an empty sub BOM list are sent as null, while Components
            // is always a list, possibly empty.
            return new BomPayload {
                PdfBase64 = asmPdfBase64,
                AssemblyPartNumber = partNumber,
                AssemblyDescription = description,
                TipoAprovisionamiento = tipoAprov,
                ImageBase64 = imageBase64,
                CustomProperties = (asmCustomProps != null && asmCustomProps.Count > 0) ? asmCustomProps : null,
                Components = new List<ComponentPayload>(uniqueComps.Values),
                SubBoms = subBoms.Count > 0 ? subBoms : null
            };
        }
    }
}
