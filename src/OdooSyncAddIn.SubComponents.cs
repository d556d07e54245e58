/*
 * Lists a component's child components, asking the component first and otherwise the root
 * component of its model's named or active configuration.
 */
using System;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.SolidWorks;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Cad2OdooAddIn
{
    public partial class OdooSyncAddIn : SwAddInEx
    {
        private static object[] GetSubComponentChildren(dynamic comp, dynamic compModel, string configName)
        {
            if (comp != null)
            {
                // An empty result counts as nothing found and falls through to the model lookup,
                // and any COM error is swallowed.
                try { object r = comp.GetChildren(); if (r is object[] arr && arr.Length != 0) return arr; if (r is Array a && a.Length > 0) return a.Cast<object>().ToArray(); } catch { }
            }
            if (compModel != null)
            {
                try {
                    dynamic ccfg = null;
                    if (!string.IsNullOrEmpty(configName)) {
                        try { ccfg = compModel.GetConfigurationByName(configName); } catch { }
                    }
                    // Used when no name is given or the named lookup fails or finds nothing.
                    if (ccfg == null) { try { ccfg = compModel.GetActiveConfiguration(); } catch { } }
                    // Unlike the first path, an empty array here is returned as is.
                    if (ccfg != null) { dynamic r2 = ccfg.GetRootComponent3(true); if (r2 != null) { object ch2 = r2.GetChildren(); if (ch2 is object[] arr2) return arr2; if (ch2 is Array a2) return a2.Cast<object>().ToArray(); } }
                } catch { }
            }
            // Callers get an empty array, never null.
            return Array.Empty<object>();
        }
    }
}
