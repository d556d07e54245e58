/*
 * Helpers for writing SolidWorks custom properties and for reaching COM objects by name.
 * SetOrAddPropertyInManager updates a value with Set2 and falls back to delete-and-add with Add3.
 * For names configured as "yes_no", it first turns the value into "Yes" or "No" and makes sure the
 * stored property has the Yes/No type. CallComMethod and GetComProperty make late-bound reflection
 * calls. GetActiveDocument tries four routes to the active document and throws if every one gives
 * null. GetDocumentType asks the model for its type and falls back on file extension and title
 * prefix.
 */
using Xarial.XCad.Base.Attributes;
using System;
using Xarial.XCad.SolidWorks;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xarial.XCad;
using System.Windows.Forms;

namespace Cad2OdooAddIn
{
    /// <summary>
    /// Clase principal del complemento CAD2Odoo Sync
    /// </summary>
    public partial class OdooSyncAddIn : SwAddInEx
    {
        #region Helpers Robustos para Propiedades

        /// <summary>
        /// Returns true only when SolidWorks reports success. A null manager, a blank name or any
        /// exception yields false.
        /// </summary>
        private static bool SetOrAddPropertyInManager(CustomPropertyManager cpm, string propertyName, string propertyValue)
        {
            if (cpm == null || string.IsNullOrWhiteSpace(propertyName)) return false;
            try
            {
                var configuredTypes = GetConfiguredCadPropertyTypes();
                string propType;
                // The lookup uses the trimmed name, and the type match ignores case. For example,
                // if "Comprado" is configured as yes_no and the value is " Sí ", it lowers to "sí"
                // and is written as "Yes".
                if (configuredTypes.TryGetValue(propertyName.Trim(), out propType) && string.Equals(propType, "yes_no", StringComparison.OrdinalIgnoreCase))
                {
                    // Any value outside the affirmative list becomes "No", including null, empty,
                    // "0" and "no".
                    string normalized = "No";
                    string lower = (propertyValue ?? "").Trim().ToLowerInvariant();
                    if (lower == "si" || lower == "sí" || lower == "yes" || lower == "true" || lower == "1" || lower == "verdadero")
                    {
                        normalized = "Yes";
                    }

                    // If GetType2 throws, fType stays 0, which never matches the Yes/No type, so
                    // control falls through to delete and re-add.
                    int fType = 0;
                    try
                    {
                        fType = cpm.GetType2(propertyName);
                    }
                    catch { }

                    // Set2 is accepted only when the property already has the Yes/No type;
                    // otherwise a same-named text property would keep its text type.
                    if (fType == (int)swCustomInfoType_e.swCustomInfoYesOrNo)
                    {
                        int errYesNo = cpm.Set2(propertyName, normalized);
                        if (errYesNo == (int)swCustomInfoSetResult_e.swCustomInfoSetResult_OK)
                        {
                            return true;
                        }
                    }

                    // The property may not exist, so a failed delete is ignored before it is
                    // re-added with the Yes/No type.
                    try
                    {
                        cpm.Delete2(propertyName);
                    }
                    catch { }

                    int addErr = cpm.Add3(propertyName, (int)swCustomInfoType_e.swCustomInfoYesOrNo, normalized, (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
                    return addErr == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
                }

                // Other properties are updated in place first. If Set2 does not return OK, Add3
                // creates the property as text.
                int err = cpm.Set2(propertyName, propertyValue);
                if (err == (int)swCustomInfoSetResult_e.swCustomInfoSetResult_OK)
                {
                    return true;
                }

                int addResult = cpm.Add3(propertyName, swCustomInfoText, propertyValue, (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
                if (addResult == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged)
                {
                    // The result of this second Set2 is not checked; success rests only on the
                    // Add3 result.
                    cpm.Set2(propertyName, propertyValue);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Null targets give null. Exceptions thrown by the invoked member propagate to the caller.
        /// </summary>
        private static object CallComMethod(object obj, string methodName, params object[] args)
        {
            if (obj == null) return null;
            return obj.GetType().InvokeMember(methodName,
                System.Reflection.BindingFlags.InvokeMethod,
                null, obj, args);
        }

        private static object GetComProperty(object obj, string propName)
        {
            if (obj == null) return null;
            return obj.GetType().InvokeMember(propName,
                System.Reflection.BindingFlags.GetProperty,
                null, obj, null);
        }

        /// <summary>
        /// The first non-null result wins, in this order: IActiveDoc2 by reflection, IActiveDoc2
        /// dynamically, then ActiveDoc by the same two routes. Each attempt's exception is
        /// swallowed.
        /// </summary>
        private static object GetActiveDocument(dynamic swApp)
        {
            var t = (object)swApp;
            var type = t.GetType();
            try
            {
                dynamic r = type.InvokeMember("IActiveDoc2",
                    System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod,
                    null, t, null);
                if (r != null) return r;
            }
            catch { }
            try
            {
                dynamic r = swApp.IActiveDoc2;
                if (r != null) return r;
            }
            catch { }
            try
            {
                dynamic r = type.InvokeMember("ActiveDoc",
                    System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod,
                    null, t, null);
                if (r != null) return r;
            }
            catch { }
            try
            {
                dynamic r = swApp.ActiveDoc;
                if (r != null) return r;
            }
            catch { }
            // The message asks the user to open an assembly file.
            throw new System.InvalidOperationException(
                "No se encontró ningún documento activo en SolidWorks (ActiveDoc/IActiveDoc2 retornaron null). " +
                "Abre un archivo de ensamblaje (.sldasm) y vuelve a intentar.");
        }

        /// <summary>
        /// A null model gives 0, which is not one of the three document types checked below.
        /// </summary>
        private static int GetDocumentType(dynamic swModel)
        {
            if (swModel == null) return 0;
            try
            {
                var modelDoc = swModel as IModelDoc2;
                if (modelDoc != null)
                {
                    int type = modelDoc.GetType();
                    // Any other value from GetType, or a failed cast, falls through to name-based
                    // detection.
                    if (type == (int)swDocumentTypes_e.swDocPART || 
                        type == (int)swDocumentTypes_e.swDocASSEMBLY || 
                        type == (int)swDocumentTypes_e.swDocDRAWING)
                    {
                        return type;
                    }
                }
            }
            catch { }

            string filePath = (string)GetSafePath(swModel);
            string modelTitle = (string)GetSafeTitle(swModel);
            
            // Assembly is checked before drawing and part, using Spanish or English title
            // prefixes. A title "Ensamblaje1" with an empty path returns assembly.
            if (filePath.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) || modelTitle.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) || modelTitle.StartsWith("Ensamblaje", StringComparison.OrdinalIgnoreCase) || modelTitle.StartsWith("Assem", StringComparison.OrdinalIgnoreCase))
                return (int)swDocumentTypes_e.swDocASSEMBLY;
            if (filePath.EndsWith(".slddrw", StringComparison.OrdinalIgnoreCase) || modelTitle.EndsWith(".slddrw", StringComparison.OrdinalIgnoreCase) || modelTitle.StartsWith("Dibujo", StringComparison.OrdinalIgnoreCase) || modelTitle.StartsWith("Draw", StringComparison.OrdinalIgnoreCase))
                return (int)swDocumentTypes_e.swDocDRAWING;
            if (filePath.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase) || modelTitle.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase) || modelTitle.StartsWith("Pieza", StringComparison.OrdinalIgnoreCase) || modelTitle.StartsWith("Part", StringComparison.OrdinalIgnoreCase))
                return (int)swDocumentTypes_e.swDocPART;

            // Anything unmatched is treated as a part.
            return (int)swDocumentTypes_e.swDocPART;
        }
        #endregion
    }
}
