/*
 * Gets a SolidWorks model's active configuration, its root component and that root's child
 * components through late-bound calls. Each helper tries several access routes in turn, ignores
 * any exception, and returns the first non-null result. The first two throw
 * InvalidOperationException when every route fails, while the child lookup returns an empty array.
 * The outputs chain: a model gives a configuration, which gives a root component whose children
 * are read, with the model kept for a fallback.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;
using Xarial.XCad;
using Xarial.XCad.Base;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.UI;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Cad2OdooAddIn;

namespace Cad2OdooAddIn
{
    public partial class OdooSyncAddIn : SwAddInEx
    {
        // --- MACROS PARA ACCESO DINÁMICO A SOLIDWORKS ---
        private static object GetActiveConfiguration(dynamic swModel)
        {
            Type modelType = swModel.GetType();
            // The ConfigurationManager property is tried first; reflection on method names runs
            // only if this throws or yields null.
            try { var configMgr = swModel.ConfigurationManager; if (configMgr != null) { var activeCfg = configMgr.ActiveConfiguration; if (activeCfg != null) return activeCfg; } } catch { }
            try { var result = modelType.InvokeMember("GetActiveConfiguration", BindingFlags.InvokeMethod, null, swModel, null); if (result != null) return result; } catch { }
            try { var result = modelType.InvokeMember("IGetActiveConfiguration", BindingFlags.InvokeMethod, null, swModel, null); if (result != null) return result; } catch { }
            throw new InvalidOperationException("No se pudo obtener la configuración activa del modelo.");
        }

        private static object GetRootComponent(dynamic activeConfig)
        {
            Type cfgType = activeConfig.GetType();
            // Reflection is tried before the dynamic call, both passing true to GetRootComponent3.
            try { var result = cfgType.InvokeMember("GetRootComponent3", BindingFlags.InvokeMethod, null, activeConfig, new object[] { true }); if (result != null) return result; } catch { }
            try { var rootComp = activeConfig.GetRootComponent3(true); if (rootComp != null) return rootComp; } catch { }
            // The last route calls the parameterless GetRootComponent.
            try { var result = cfgType.InvokeMember("GetRootComponent", BindingFlags.InvokeMethod, null, activeConfig, null); if (result != null) return result; } catch { }
            throw new InvalidOperationException("No se pudo obtener el componente raíz del ensamblaje.");
        }

        /// <summary>
        /// An object[] result is returned as is; any other array is copied element by element into
        /// a new object[].
        /// </summary>
        private static object[] GetChildrenComponents(dynamic rootComp, dynamic swModel)
        {
            // Intento 1: GetChildren() - retorna los hijos inmediatos del componente raíz
            try { var result = rootComp.GetChildren(); if (result is object[] arr) return arr; if (result is Array arrGeneric) return arrGeneric.Cast<object>().ToArray(); if (result != null) return (object[])result; } catch { }
            // Intento 2: GetComponents del modelo
            try { var result = swModel.GetComponents(true); if (result is object[] arr) return arr; if (result is Array arrGeneric) return arrGeneric.Cast<object>().ToArray(); } catch { }
            // Reached when both calls throw or return no array, so callers get no children rather
            // than an exception.
            return Array.Empty<object>();
        }
    }
}
