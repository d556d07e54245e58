using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xarial.XCad.SolidWorks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Reaches the add-in's private members and resets its settings: the registry key and the
    /// static caches that outlive a test.
    /// </summary>
    public static class AddIn
    {
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
        public static readonly Type Type = Assembly.Load("OdooSyncAddIn").GetTypes().Single(t => typeof(SwAddInEx).IsAssignableFrom(t));
        public static string SubKey => (string)Type.GetField("RegistrySubKey", Any).GetValue(null);

        public static object Call(string name, params object[] args)
        {
            try { return Type.GetMethod(name, Any).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static void Reset(Dictionary<string, string> settings = null)
        {
            Registry.CurrentUser.DeleteSubKeyTree(SubKey, false);
            Type.GetField("_tenantCadProperties", Any).SetValue(null, new List<string>());
            Type.GetField("_tenantCadPropertiesOptions", Any).SetValue(null, new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase));
            Type.GetField("_tenantCadPropertyTypes", Any).SetValue(null, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            foreach (var list in new[] { "_stepProperties", "_pdfProperties", "_drawingEditProperties" }) Type.GetField(list, Any).SetValue(null, null);
            using (var key = Registry.CurrentUser.CreateSubKey(SubKey))
            {
                foreach (var kv in settings ?? new Dictionary<string, string>()) key.SetValue(kv.Key, kv.Value);
            }
        }
    }
}
