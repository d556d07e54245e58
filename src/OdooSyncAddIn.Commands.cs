/*
 * Handles the add-in's command clicks. It fills in required custom properties on the active
 * SolidWorks document and on its unique assembly components, and it runs the BOM sync, which
 * checks the license, refreshes property rules from the backend, shows a progress window, extracts
 * the BOM and posts it as JSON. EnsureSinglePropertyOnModel visits the general scope, each
 * configuration and the active configuration, and hands each property manager to
 * EnsurePropertyInManager. That helper checks whether the property exists and then creates it
 * through a chain of fallbacks. OnCommandClick dispatches on the command value; the
 * EnsureProperties and SyncBom branches both save any CAD property lists the license response
 * returns before they work. The _isSyncing flag blocks a second sync while one runs and is cleared
 * in the final finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Microsoft.Win32;
using SolidWorks.Interop.swconst;
using Xarial.XCad;
using Xarial.XCad.SolidWorks;
using XAppEnums = Xarial.XCad.Base.Enums;
using SwApp = SolidWorks.Interop.sldworks.ISldWorks;
using SwModelDoc = SolidWorks.Interop.sldworks.IModelDoc2;
using SwExtension = SolidWorks.Interop.sldworks.IModelDocExtension;
using SwCustomPropertiesManager = SolidWorks.Interop.sldworks.CustomPropertyManager;
using SwAssemblyDoc = SolidWorks.Interop.sldworks.AssemblyDoc;
using SwComponent = SolidWorks.Interop.sldworks.Component2;
using SwSketch = SolidWorks.Interop.sldworks.ISketch;
using SwSketchSegment = SolidWorks.Interop.sldworks.ISketchSegment;

namespace Cad2OdooAddIn
{
    /// <summary>
    /// CAD Add-in para SolidWorks construido con el framework xCAD (Xarial xCAD.NET).
    /// Expone el comando "Sincronizar BOM con Odoo" junto con el comando de configuración
    /// de la clave API (almacenada de forma segura en el Registro de Windows).
    /// Al hacer clic, empaqueta la estructura del ensamblaje con SolidWorks.Interop.sldworks
    /// y la envía (Newtonsoft.Json) al backend.
    /// </summary>
    public partial class OdooSyncAddIn : SwAddInEx
    {
        /// <summary>
        /// Método de respaldo para asegurar que las propiedades existen en un documento.
        /// </summary>
        private static int EnsureSinglePropertyOnModel(SwModelDoc modelDoc, string propName, bool isYesNo = false)
        {
            // A null document or a blank property name returns 0 before any SolidWorks call is
            // made.
            if (modelDoc == null || string.IsNullOrWhiteSpace(propName)) return 0;

            // Counts the scopes where EnsurePropertyInManager reported success; if the general
            // scope and two configurations succeed, the result is 3.
            int count = 0;
            try
            {
                // This is IModelDoc2.GetType, which returns the SolidWorks document type code, not
                // object.GetType; drawings and any other type return 0 untouched.
                int type = modelDoc.GetType();
                if (type != (int)swDocumentTypes_e.swDocPART && type != (int)swDocumentTypes_e.swDocASSEMBLY)
                    return 0;

                // Without an extension object no property manager can be obtained, so the method
                // stops with a count of 0.
                SwExtension? ext = modelDoc.Extension;
                if (ext == null) return 0;

                // 1. Asegurar en nivel general (Configuración vacía "")
                try
                {
                    // An empty configuration name selects the document-level manager that the step
                    // comment calls the general level.
                    var cpmGeneral = ext.get_CustomPropertyManager("");
                    // Each scope has its own try block, so a failure in one scope does not stop
                    // the others from being processed.
                    if (EnsurePropertyInManager(cpmGeneral, modelDoc, "", propName, isYesNo)) count++;
                }
                catch { }

                // 2. Verificar/Asegurar en todas y cada una de las configuraciones existentes
                try
                {
                    // The API returns an object; the 'as' cast gives null for anything that is not
                    // a string array, and the loop is then skipped.
                    string[] configs = modelDoc.GetConfigurationNames() as string[];
                    if (configs != null && configs.Length > 0)
                    {
                        foreach (string cfg in configs)
                        {
                            try
                            {
                                // A configuration whose manager throws is skipped, and the loop
                                // continues with the next name.
                                var cpmCfg = ext.get_CustomPropertyManager(cfg);
                                if (EnsurePropertyInManager(cpmCfg, modelDoc, cfg, propName, isYesNo)) count++;
                            }
                            catch { }
                        }
                    }

                    // 3. Asegurar en la configuración activa explícitamente
                    string activeConfigName = string.Empty;
                    try
                    {
                        // The 'as' cast leaves activeCfg null when no configuration object comes
                        // back, so the name stays empty and step 3 is skipped.
                        var activeCfg = modelDoc.GetActiveConfiguration() as SolidWorks.Interop.sldworks.Configuration;
                        if (activeCfg != null) activeConfigName = activeCfg.Name ?? string.Empty;
                    }
                    catch { }
                    
                    // A blank active name means there is nothing to target explicitly.
                    if (!string.IsNullOrWhiteSpace(activeConfigName))
                    {
                        try
                        {
                            var cpmActive = ext.get_CustomPropertyManager(activeConfigName);
                            // The result is not added to count, so an active configuration already
                            // visited in the loop is not counted a second time.
                            EnsurePropertyInManager(cpmActive, modelDoc, activeConfigName, propName, isYesNo);
                        }
                        catch { }
                    }
                }
                catch { }

                // Marcar el documento como modificado
                try { modelDoc.SetSaveFlag(); } catch { }
            }
            catch { }
            // The outer catch swallows any exception, and the method then returns the count
            // reached so far.
            return count;
        }

        /// <summary>
        /// Asegura una propiedad individual en el gestor dado, con fallbacks
        /// (Add3 con valor vacío, Add3 con espacio y AddCustomInfo3).
        /// </summary>
        private static bool EnsurePropertyInManager(SwCustomPropertiesManager cpm, SwModelDoc modelDoc, string configName, string propertyName, bool isYesNo = false)
        {
            // A null manager or a blank name returns false without touching the document.
            if (cpm == null || string.IsNullOrWhiteSpace(propertyName)) return false;

            // Any exception that escapes the inner guards makes the method return false.
            try
            {
                // 1) Verificar si la propiedad ya existe
                bool exists = false;
                try
                {
                    // The name match ignores case, so an existing "material" satisfies a request
                    // for "Material".
                    string[] names = cpm.GetNames() as string[];
                    if (names != null && names.Any(n => string.Equals(n, propertyName, StringComparison.OrdinalIgnoreCase)))
                    {
                        exists = true;
                    }
                }
                catch { }

                // Get4 is a second existence check used only when the name list did not show the
                // property. It counts only if the call returns true and one of its two out values
                // is non-empty, so an empty-valued hit still counts as missing.
                if (!exists)
                {
                    try
                    {
                        string resVal;
                        string evalCached;
                        bool getRes = cpm.Get4(propertyName, false, out resVal, out evalCached);
                        if (getRes && (!string.IsNullOrEmpty(resVal) || !string.IsNullOrEmpty(evalCached)))
                        {
                            exists = true;
                        }
                    }
                    catch { }
                }

                // 2) Crear usando Add3 según el tipo de propiedad
                if (isYesNo)
                {
                    int currentType = 0;
                    // GetType2 gives the stored type code; if the call throws, currentType stays 0
                    // and cannot match Yes/No.
                    try { currentType = cpm.GetType2(propertyName); } catch { }

                    // If already registered as Yes/No, do not touch at all
                    if (exists && currentType == (int)swCustomInfoType_e.swCustomInfoYesOrNo)
                    {
                        // The method returns before any write, so a property that is already
                        // Yes/No keeps the value the user picked.
                        return true; // Preserve selection
                    }

                    // Missing properties and unrecognised old values are both created as "No".
                    string value = "No";
                    // If it exists but is NOT yesno (e.g. is yes/true/1 as text), cast it correctly
                    if (exists)
                    {
                        try
                        {
                            string resolved;
                            string cached;
                            cpm.Get4(propertyName, false, out resolved, out cached);
                            // The second out value is preferred when it is non-empty, then trimmed
                            // and lowercased; " Sí " becomes "sí" and maps to "Yes", while "no",
                            // "" or "x" leave "No".
                            string v = (!string.IsNullOrEmpty(cached) ? cached : resolved).Trim().ToLowerInvariant();
                            if (v == "si" || v == "sí" || v == "yes" || v == "true" || v == "1" || v == "verdadero")
                            {
                                value = "Yes";
                            }
                        }
                        catch { }

                        // Delete stale property of Text type (or any wrong type) to recreate correctly
                        try { cpm.Delete2(propertyName); } catch { }
                        // The property is removed through the manager and again through the
                        // document API: DeleteCustomInfo for the general scope and
                        // DeleteCustomInfo2 with the configuration name otherwise.
                        if (string.IsNullOrEmpty(configName))
                        {
                            try { modelDoc.DeleteCustomInfo(propertyName); } catch { }
                        }
                        else
                        {
                            try { modelDoc.DeleteCustomInfo2(configName, propertyName); } catch { }
                        }
                    }

                    // Add new property as Yes/No
                    int result = 0;
                    // DeleteAndAdd replaces any leftover entry. Add3 gives 0 when the property was
                    // added; any other code triggers the document-level AddCustomInfo3 fallback.
                    try { result = cpm.Add3(propertyName, (int)swCustomInfoType_e.swCustomInfoYesOrNo, value, (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd) == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged ? 1 : 0; } catch { }
                    // Runs when Add3 threw or reported anything other than added/changed. It
                    // writes through the document-level AddCustomInfo3 into the same scope.
                    if (result <= 0)
                    {
                        try
                        {
                            // The two branches differ only in passing "" or configName, and
                            // configName is already empty in the first branch.
                            if (string.IsNullOrEmpty(configName))
                                result = modelDoc.AddCustomInfo3("", propertyName, (int)swCustomInfoType_e.swCustomInfoYesOrNo, value) ? 1 : 0;
                            else
                                result = modelDoc.AddCustomInfo3(configName, propertyName, (int)swCustomInfoType_e.swCustomInfoYesOrNo, value) ? 1 : 0;
                        }
                        catch { }
                    }

                    // Success means that one of the two write paths reported the property as
                    // added.
                    return result > 0;
                }
                else
                {
                    // For text properties an existing entry is left as is, whatever its type or
                    // value.
                    if (exists) return true;

                    // The first attempt uses OnlyIfNew with an empty value, so it never overwrites
                    // a property that Add3 still finds.
                    int result = 0;

                    // Primario con Add3 y valor en blanco ""
                    try { result = cpm.Add3(propertyName, swCustomInfoText, "", (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew) == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged ? 1 : 0; } catch { }

                    // Fallback: Add3 con espacio " "
                    if (result <= 0)
                    {
                        try
                        {
                            // This fallback adds the property with a single space using
                            // DeleteAndAdd and then clears it with Set2. If Set2 throws, result
                            // stays 0 and the next fallback runs.
                            int spaceRes = cpm.Add3(propertyName, swCustomInfoText, " ", (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
                            if (spaceRes == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged)
                            {
                                cpm.Set2(propertyName, "");
                                result = 1;
                            }
                        }
                        catch { }
                    }

                    // Fallback extremo: AddCustomInfo3
                    if (result <= 0)
                    {
                        try
                        {
                            // configName is passed as is, so "" targets the general scope here, as
                            // in the Yes/No branch.
                            result = modelDoc.AddCustomInfo3(configName, propertyName, swCustomInfoText, "") ? 1 : 0;
                        }
                        catch { }
                    }

                    // True only when one of the three attempts reported success.
                    return result > 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Recorre los componentes únicos de un ensamblaje y asegura que cada uno tenga las propiedades
        /// CAD obligatorias.
        /// </summary>
        private static int EnsurePropertiesInAssembly(SwModelDoc swModel)
        {
            // Holds the number of distinct component documents handed to EnsurePropertiesOnModel,
            // not the number of instances.
            int count = 0;
            try
            {
                // Parts and any other non-assembly documents fail the cast, leave swAssm null and
                // return 0.
                SwAssemblyDoc? swAssm = swModel as SwAssemblyDoc;
                if (swAssm != null)
                {
                    // Passing false to GetComponents returns components at every level, not only
                    // the top-level ones.
                    object[] raw = swAssm.GetComponents(false) as object[];
                    if (raw != null)
                    {
                        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (object o in raw)
                        {
                            SwComponent c = o as SwComponent;
                            // Suppressed components are skipped, and so are null entries and
                            // components with no loaded model document.
                            if (c == null || c.IsSuppressed()) continue;
                            
                            SwModelDoc mdc = c.GetModelDoc2() as SwModelDoc;
                            if (mdc == null) continue;
                            
                            string pathName = mdc.GetPathName();
                            // The key is the file path, or the title for an unsaved document. Keys
                            // are compared ignoring case, so three instances of one bolt file plus
                            // one bracket give a count of 2.
                            string key = string.IsNullOrEmpty(pathName) ? mdc.GetTitle() : pathName;
                            if (!seenPaths.Add(key)) continue;
                            
                            // count is increased whatever EnsurePropertiesOnModel achieved for
                            // that component.
                            EnsurePropertiesOnModel(mdc);
                            count++;
                        }
                    }
                }
            }
            catch { }
            // Any exception while walking the components is swallowed, and the count reached so
            // far is returned.
            return count;
        }
        /// <summary>
        /// Ejecuta la acción asociada al comando pulsado.
        /// </summary>
        private void OnCommandClick(OdooCommands_e spec)
        {
            // Each command branch returns on its own; SyncBom is the last one checked, and any
            // other value does nothing.
            if (spec == OdooCommands_e.EditProperties)
            {
                ShowEditPropertiesDialog();
                return;
            }
            
            if (spec == OdooCommands_e.EnsureProperties)
            {
                // Asegurar propiedades CAD en el documento activo
                try
                {
                    // Application.Sw is the native ISldWorks object that the xCAD framework
                    // exposes.
                    var swApp = Application.Sw;
                    if (swApp == null) 
                    {
                        Application.ShowMessageBox("Error: No se pudo obtener la instancia COM de SolidWorks.", XAppEnums.MessageBoxIcon_e.Info, XAppEnums.MessageBoxButtons_e.Ok);
                        return;
                    }
                    
                    // 'as' binds tighter than '??', so ActiveDoc is cast only when IActiveDoc2
                    // returns null.
                    SwModelDoc? swModel = swApp.IActiveDoc2 ?? swApp.ActiveDoc as SwModelDoc;
                    if (swModel == null)
                    {
                        // The last fallback is the xCAD active document's underlying model.
                        var act = Application.Documents.Active;
                        if (act != null) swModel = act.Model;
                    }
                    
                    if (swModel == null)
                    {
                        Application.ShowMessageBox("No hay ningún documento activo en SolidWorks. Abre una pieza o ensamblaje y vuelve a intentar.", XAppEnums.MessageBoxIcon_e.Info, XAppEnums.MessageBoxButtons_e.Ok);
                        return;
                    }

                    string apiKey = GetStoredApiKey();
                    string backendUrl = GetStoredBackendUrl();
                    // This message stays in the summary when no API key is stored, because the
                    // backend is then never contacted.
                    string syncStatusMsg = "No se consultó el SaaS (sin API Key).";

                    // Validating the license here only refreshes the rules and the status text; a
                    // failure or an invalid license does not stop the properties from being filled
                    // in.
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        try
                        {
                            var res = ValidateLicenseSync(backendUrl, apiKey);
                            if (res != null)
                            {
                                // Each list is saved only when present, so a list missing from the
                                // response keeps its stored value; lists are saved even when Valid
                                // is false.
                                if (res.CadProperties != null) SaveConfiguredCadProperties(res.CadProperties);
                                if (res.CadPropertiesOptions != null) SaveConfiguredCadPropertiesOptions(res.CadPropertiesOptions);
                                if (res.CadPropertyTypes != null) SaveConfiguredCadPropertyTypes(res.CadPropertyTypes);
                                syncStatusMsg = res.Valid ? "Licencia activa y reglas sincronizadas." : "Aviso de licencia: " + res.Message;
                            }
                            else
                            {
                                syncStatusMsg = "Respuesta vacía del servidor SaaS.";
                            }
                        }
                        catch (Exception syncEx)
                        {
                            // Connection errors become part of the summary message rather than
                            // aborting the command.
                            syncStatusMsg = "Error al conectar con " + backendUrl + ": " + syncEx.Message;
                        }
                    }

                    // The active document is filled in first, and for an assembly its unique
                    // components follow.
                    EnsurePropertiesOnModel(swModel);
                    
                    // This is the SolidWorks type code again; it picks both the component pass and
                    // the label used in the message.
                    int docType = swModel.GetType();
                    int compCount = 0;
                    if (docType == (int)swDocumentTypes_e.swDocASSEMBLY)
                    {
                        compCount = EnsurePropertiesInAssembly(swModel);
                    }
                    
                    string title = GetSafeTitle(swModel);
                    string tipo = docType switch
                    {
                        (int)swDocumentTypes_e.swDocPART => "Pieza",
                        (int)swDocumentTypes_e.swDocASSEMBLY => "Ensamblaje",
                        _ => "Documento"
                    };

                    // The configuration is read back after the save, so the summary reflects any
                    // rules just synced from the server.
                    var cfgProps = GetConfiguredCadProperties();
                    var cfgTypes = GetConfiguredCadPropertyTypes();
                    var cfgOptions = GetConfiguredCadPropertiesOptions();

                    var lines = new System.Collections.Generic.List<string>();
                    // This first entry is fixed text and is always listed, whatever the server
                    // configured.
                    lines.Add("Tipo_Aprovisionamiento (Lista: Fabricar, Comprar)");
                    foreach (var pName in cfgProps)
                    {
                        string pType;
                        // A property is shown as Yes/No only when its configured type equals
                        // "yes_no" ignoring case; the options list is checked only when it is not.
                        bool isYesNo = cfgTypes.TryGetValue(pName, out pType) && string.Equals(pType, "yes_no", StringComparison.OrdinalIgnoreCase);
                        string typeLabel = " (Texto)";
                        if (isYesNo)
                        {
                            typeLabel = " (Desplegable: Sí/No)";
                        }
                        else if (cfgOptions.TryGetValue(pName, out var options) && options != null && options.Count > 0)
                        {
                            // Options ["A", "B"] give the label " (Lista: A, B)"; an empty or
                            // missing list falls back to " (Texto)".
                            typeLabel = " (Lista: " + string.Join(", ", options) + ")";
                        }
                        lines.Add(pName + typeLabel);
                    }
                    // Entries are joined with "\n• ", and the message puts "• " before the first
                    // one, so every line appears as a bullet.
                    string propsStr = string.Join("\n• ", lines);

                    // A null path from DeployPropertyTabTemplates selects the note that sends the
                    // user to the SolidWorks folder setting instead.
                    string deployPath = DeployPropertyTabTemplates();
                    string deployNote = deployPath != null
                        ? "• Plantillas Property Tab (.prtprp / .asmprp) desplegadas en:\n  " + deployPath + "\n  (Listas desplegables listas en el panel lateral 'Propiedades personalizadas')\n"
                        : "• Plantillas Property Tab: Verifique la carpeta 'Archivos de propiedades personalizadas' en SolidWorks.\n";

                    // Component count text appears only when at least one assembly component was
                    // processed.
                    Application.ShowMessageBox(
                        $"✔ Propiedades CAD sincronizadas desde el SaaS y aseguradas con éxito en {tipo} '{title}'.\n\n" +
                        $"• Propiedades y listas configuradas:\n• {propsStr}\n\n" +
                        deployNote +
                        $"\n• Servidor SaaS: {backendUrl}\n" +
                        $"• Sincronización: {syncStatusMsg}\n" +
                        $"• Ámbitos verificados: Nivel general ('Personalizar') y todas las configuraciones.\n" +
                        (compCount > 0 ? $"• Componentes únicos del ensamblaje asegurados: {compCount}\n\n" : "\n") +
                        "ℹ Cómo usar las listas desplegables en SolidWorks:\n" +
                        "1. Panel lateral derecho de SolidWorks: Pestaña 'Propiedades personalizadas' (Property Tab).\n" +
                        "2. Menú del Add-in: Botón 'Editar Propiedades CAD'.\n\n" +
                        "IMPORTANTE: Si tenía abierta la ventana de 'Propiedades' en SolidWorks antes de pulsar el botón, ciérrela y vuelva a abrirla (Archivo > Propiedades) para que SolidWorks recargue los datos.",
                        XAppEnums.MessageBoxIcon_e.Info, XAppEnums.MessageBoxButtons_e.Ok);
                }
                catch (Exception pex)
                {
                    // Any exception from this branch is reported in an Info message box, and the
                    // command returns without rethrowing.
                    Application.ShowMessageBox("Error al asegurar propiedades:\n" + pex.Message, XAppEnums.MessageBoxIcon_e.Info, XAppEnums.MessageBoxButtons_e.Ok);
                }
                return;
            }

            if (spec == OdooCommands_e.Configurar)
            {
                ShowConfigDialog();
                return;
            }

            // Sync flow: read the key, find the document, validate the license, save the rules,
            // show progress, extract, send, then report.
            if (spec == OdooCommands_e.SyncBom)
            {
                // Evita ejecuciones repetidas del botón de sincronizar mientras hay una en curso
                if (_isSyncing)
                {
                    // The repeated click is only logged, and the user sees no message.
                    LogDiagnostic("SyncBom: Operación ya en curso, ignorando clic repetido.");
                    return;
                }
                // The flag is set before the try, and the outer finally clears it on every exit,
                // early returns included.
                _isSyncing = true;
                // This tracks the dialog while it is open, so the outer finally can close it if an
                // exception escapes.
                System.Windows.Forms.Form? openDialog = null;
                try
                {
                    LogDiagnostic("=== Inicio de comando SyncBom ===");

                    string apiKey = string.Empty;
                    string backendUrl = DefaultBackendUrl;
                    // Se recupera la referencia nativa del Registro directamente.
                    try
                    {
                        // The key and URL are read straight from HKCU here; a missing subkey
                        // leaves the key empty, and the user is asked to configure it.
                        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                        {
                            if (key != null)
                            {
                                // The stored text is trimmed and passed through UnprotectApiKey
                                // before use.
                                apiKey = UnprotectApiKey(key.GetValue(RegKeyApiKey, string.Empty)?.ToString()?.Trim() ?? string.Empty);
                                backendUrl = key.GetValue(RegKeyBackendUrl, DefaultBackendUrl)?.ToString()?.Trim() ?? DefaultBackendUrl;
                            }
                        }
                    }
                    catch (Exception regReadEx)
                    {
                        LogDiagnostic("Advertencia al leer el registro: " + regReadEx.Message);
                    }

                    if (string.IsNullOrWhiteSpace(apiKey))
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "Por favor, configure primero la API Key y la URL del Backend desde el botón 'Configurar API Key'.",
                            "CAD2Odoo - Configuración requerida",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        return;
                    }

                    // A stored but blank URL falls back to the default, just as a missing value
                    // does.
                    if (string.IsNullOrWhiteSpace(backendUrl))
                    {
                        backendUrl = DefaultBackendUrl;
                    }

                    // Obtener SolidWorks COM
                    var swApp = Application.Sw;
                    if (swApp == null) 
                    {
                        Application.ShowMessageBox("Error: No se pudo obtener la instancia COM de SolidWorks.", XAppEnums.MessageBoxIcon_e.Info, XAppEnums.MessageBoxButtons_e.Ok);
                        return;
                    }
                    
                    // Se usa ISldWorks.IActiveDoc2 y, si no devuelve nada, ActiveDoc.
                    SwModelDoc? swModel = swApp.IActiveDoc2 ?? swApp.ActiveDoc as SwModelDoc;
                    // Same fallback order as the EnsureProperties branch: IActiveDoc2, then
                    // ActiveDoc, then the xCAD document model.
                    if (swModel == null)
                    {
                        // Ultimo intento: propiedad IXDocument expuesta por el framework (Model)
                        var act = Application.Documents.Active;
                        if (act != null) swModel = act.Model;
                    }
                    
                    if (swModel == null)
                    {
                        Application.ShowMessageBox("No se encontró ningún documento activo en SolidWorks. Abre un ensamblaje (.sldasm) y vuelve a intentar.", XAppEnums.MessageBoxIcon_e.Info, XAppEnums.MessageBoxButtons_e.Ok);
                        return;
                    }

                    LogDiagnostic($"Documento activo detectado: '{swModel.GetTitle()}' - Ruta: '{swModel.GetPathName()}'");

                    // 0) Verificar licencia SaaS antes de exportar
                    var licenseVerify = ValidateLicenseSync(backendUrl, apiKey);
                    // An invalid license stops the command before any extraction, and the server's
                    // message is shown in the error dialog.
                    if (!licenseVerify.Valid)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "NO ES POSIBLE EXPORTAR LA BOM DESDE SOLIDWORKS:\n\n" + licenseVerify.Message + "\n\nPor favor, contacte con el administrador para renovar o activar su licencia.",
                            "CAD2Odoo - Licencia Caducada o No Autorizada",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                        return;
                    }
                    
                    // Sincronizar también la configuración remota
                    if (licenseVerify.CadProperties != null)
                    {
                        // Unlike the EnsureProperties branch, rules are saved here only after the
                        // license has been accepted.
                        SaveConfiguredCadProperties(licenseVerify.CadProperties);
                    }
                    if (licenseVerify.CadPropertiesOptions != null)
                    {
                        SaveConfiguredCadPropertiesOptions(licenseVerify.CadPropertiesOptions);
                    }
                    if (licenseVerify.CadPropertyTypes != null)
                    {
                        SaveConfiguredCadPropertyTypes(licenseVerify.CadPropertyTypes);
                    }

                    // Crear cuadro de diálogo de progreso de carga
                    var waitDialog = new System.Windows.Forms.Form
                    {
                        Text = "CAD2Odoo - Sincronización en curso",
                        Width = 470,
                        Height = 195,
                        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                        MaximizeBox = false,
                        MinimizeBox = false,
                        ControlBox = false,
                        TopMost = true
                    };
                    try
                    {
                        // Set just before the controls are built, so every later failure can still
                        // close the window.
                        openDialog = waitDialog;
                        var lblHeader = new System.Windows.Forms.Label
                        {
                            Text = "⏳ Exportación en proceso... (sea paciente)",
                            Font = new System.Drawing.Font("Segoe UI", 10.5f, System.Drawing.FontStyle.Bold),
                            ForeColor = System.Drawing.Color.DarkSlateBlue,
                            Left = 20,
                            Top = 15,
                            Width = 420,
                            Height = 25
                        };

                        var lblStatus = new System.Windows.Forms.Label
                        {
                            Text = "Iniciando análisis del ensamblaje...",
                            Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Regular),
                            ForeColor = System.Drawing.Color.DimGray,
                            Left = 20,
                            Top = 45,
                            Width = 420,
                            Height = 45
                        };

                        var progBar = new System.Windows.Forms.ProgressBar
                        {
                            Style = System.Windows.Forms.ProgressBarStyle.Marquee,
                            MarqueeAnimationSpeed = 30,
                            Left = 20,
                            Top = 100,
                            Width = 415,
                            Height = 20
                        };

                        waitDialog.Controls.Add(lblHeader);
                        waitDialog.Controls.Add(lblStatus);
                        waitDialog.Controls.Add(progBar);

                        // Ventana principal de SolidWorks como propietaria del diálogo (vía GetProcessID)
                        IntPtr swHandle = IntPtr.Zero;
                        try
                        {
                            // The dialog owner is the main window of the SolidWorks process, found
                            // by its process id; any failure leaves the handle at zero.
                            int swPid = swApp.GetProcessID();
                            if (swPid > 0)
                            {
                                swHandle = Process.GetProcessById(swPid).MainWindowHandle;
                            }
                        }
                        catch { }

                        // With no handle the dialog is shown without an owner, and TopMost keeps
                        // it visible.
                        if (swHandle != IntPtr.Zero)
                        {
                            waitDialog.Show(new WindowWrapper(swHandle));
                        }
                        else
                        {
                            waitDialog.Show();
                        }
                        waitDialog.TopMost = true;
                        waitDialog.BringToFront();
                        waitDialog.Refresh();
                        // Extraction runs on this same UI thread, so DoEvents is needed here to
                        // paint the dialog before the work starts.
                        System.Windows.Forms.Application.DoEvents();

                        // Callback síncrono que actualiza el texto de estado del diálogo.
                        Action<string> updateProgress = (string msg) =>
                        {
                            // Each status is logged, then shown in the label, and messages are
                            // pumped so the text repaints during long work. Exceptions are
                            // swallowed, so a progress update can never abort extraction.
                            try
                            {
                                LogDiagnostic("Status: " + msg);
                                if (!lblStatus.IsDisposed)
                                {
                                    lblStatus.Text = msg;
                                    waitDialog.Refresh();
                                    System.Windows.Forms.Application.DoEvents();
                                }
                            }
                            catch { }
                        };

                        // Extraction reports its progress through the callback, and the payload it
                        // returns is what gets sent.
                        var payload = ExtractBomFromActiveSolidWorks(swApp, swModel, updateProgress);

                        // A null payload or one without components ends the sync with a warning.
                        // openDialog is cleared so the outer finally does not close the dialog a
                        // second time.
                        if (payload == null || payload.Components.Count == 0)
                        {
                            waitDialog.Close();
                            openDialog = null;
                            Application.ShowMessageBox("Advertencia: No se encontraron componentes para exportar en el documento activo.", XAppEnums.MessageBoxIcon_e.Info, XAppEnums.MessageBoxButtons_e.Ok);
                            return;
                        }

                        updateProgress("Transmitiendo BOM a Odoo ERP... Por favor, espere.");
                        // The payload is serialized without indentation and sent synchronously,
                        // and the returned text becomes the final message.
                        string respMsg = SendBomToBackendSync(
                            Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None),
                            backendUrl, apiKey);

                        // The count covers every failed sheet-metal part, but the list shows at
                        // most the first 15 names.
                        if (_dxfFailures.Count > 0)
                        {
                            // Aviso visible con la lista de las piezas que no se pudieron exportar a DXF.
                            respMsg += $"\n\n⚠ No se pudo generar el despliegue DXF de {_dxfFailures.Count} pieza(s) de chapa:\n• " +
                                       string.Join("\n• ", _dxfFailures.Take(15)) +
                                       "\n(Detalles en %TEMP%\\cad2odoo_sync.log)";
                        }

                        waitDialog.Close();
                        openDialog = null;
                        LogDiagnostic("=== Fin de comando SyncBom con éxito ===");
                        Application.ShowMessageBox(respMsg, XAppEnums.MessageBoxIcon_e.Info, XAppEnums.MessageBoxButtons_e.Ok);
                    }
                    finally
                    {
                        // The inner finally disposes the dialog on every path. The outer finally's
                        // Close on a disposed form is caught and ignored.
                        if (waitDialog != null)
                        {
                            waitDialog.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The full exception, stack trace included, goes to the log, while the user
                    // sees only the message text.
                    LogDiagnostic($"ERROR en SyncBom: {ex}");
                    Application.ShowMessageBox("Error en la extracción o sincronización:\n" + ex.Message, XAppEnums.MessageBoxIcon_e.Info, XAppEnums.MessageBoxButtons_e.Ok);
                }
                finally
                {
                    try
                    {
                        // Reached with openDialog still set only when an exception left the dialog
                        // open.
                        openDialog?.Close();
                    }
                    catch { }
                    // Clearing the flag last lets the next click start a new sync.
                    _isSyncing = false;
                }
            }
        }
    }
}
