/*
 * The tests drive the add-in through reflection: AddIn finds the one type in the loaded assembly
 * that derives from SwAddInEx, calls its members by name, and clears its registry subkey and
 * static caches. Session builds on this. It can start a backend server on a free loopback port,
 * and it writes the settings (including that server's URL) through AddIn.Reset. It can also open a
 * model. Only then does it connect a new add-in instance to the host, so the add-in starts from
 * the prepared state. Parallel runs are disabled because every test shares that registry key and
 * those static fields.
 */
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
        /// <summary>
        /// Covers private and public, static and instance members; GetMethod with these flags
        /// throws AmbiguousMatchException if a name is overloaded.
        /// </summary>
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// Single throws unless exactly one type in the assembly is assignable to SwAddInEx.
        /// </summary>
        public static readonly Type Type = Assembly.Load("OdooSyncAddIn").GetTypes().Single(t => typeof(SwAddInEx).IsAssignableFrom(t));
        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern void _exit(int status);

        /// <summary>
        /// Mono 6.8 may abort while it stops the runtime's threads after the run; the results are
        /// already written then, so the process ends at once with the runner's exit code.
        /// </summary>
        static AddIn()
        {
            // Output is flushed first because _exit skips the runtime's normal cleanup, which
            // would otherwise drop buffered text.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { Console.Out.Flush(); _exit(Environment.ExitCode); };
        }

        public static string SubKey => (string)Type.GetField("RegistrySubKey", Any).GetValue(null);

        public static object Call(string name, params object[] args)
        {
            // The null target means only static methods work here; unwrapping lets tests assert on
            // the add-in's own exception type.
            try { return Type.GetMethod(name, Any).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static void Reset(Dictionary<string, string> settings = null)
        {
            // Passing false means a missing key, as on a first run, raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(SubKey, false);
            // The caches get fresh empty collections, and the dictionaries compare keys
            // case-insensitively.
            Type.GetField("_tenantCadProperties", Any).SetValue(null, new List<string>());
            Type.GetField("_tenantCadPropertiesOptions", Any).SetValue(null, new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase));
            Type.GetField("_tenantCadPropertyTypes", Any).SetValue(null, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            // These three fields are set to null rather than to empty lists.
            foreach (var list in new[] { "_stepProperties", "_pdfProperties", "_drawingEditProperties" }) Type.GetField(list, Any).SetValue(null, null);
            using (var key = Registry.CurrentUser.CreateSubKey(SubKey))
            {
                // With null settings the key still exists but is empty; every value is stored as a
                // string.
                foreach (var kv in settings ?? new Dictionary<string, string>()) key.SetValue(kv.Key, kv.Value);
            }
        }
    }
}

namespace Tests
{
    /// <summary>
    /// The stand-in host with the add-in connected, as the start joins them; optionally the
    /// backend stand-in on a free port with the shipped rules, its URL and a key stored.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Computed once per process, when the class is first used.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly CadHost.HostApplication App = new CadHost.HostApplication();
        public readonly string BomFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public string Url;
        private Backend.BackendServer _backend;

        public Session(Dictionary<string, string> settings = null, bool backend = false, string open = null)
        {
            settings = settings ?? new Dictionary<string, string>();
            if (backend)
            {
                // Port 0 lets the OS pick a free port; the probe is stopped so the backend can
                // bind that port.
                var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probe.Start();
                int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _backend = new Backend.BackendServer(port, System.IO.Path.Combine(Root, "stubs", "backend", "rules.json"), BomFolder);
                _backend.Start();
                Url = $"http://127.0.0.1:{port}/api/v1/sync-bom";
                // Written before Reset so the URL ends up in the registry together with the other
                // settings.
                settings["BackendUrl"] = Url;
            }
            AddIn.Reset(settings);
            // Opening before ConnectToSW means the document is already loaded when the add-in
            // connects.
            if (open != null) Open(open);
            ((SwAddInEx)Activator.CreateInstance(AddIn.Type)).ConnectToSW(App, 1);
        }

        public CadHost.HostModel Open(string file)
        {
            int err = 0, warn = 0;
            // Both error codes are discarded.
            return (CadHost.HostModel)App.OpenDoc6(System.IO.Path.Combine(Root, "example", "models", file), 0, 0, "", ref err, ref warn);
        }

        public CadHost.HostModel Model(string file) => App.Load(System.IO.Path.Combine(Root, "example", "models", file));

        public void Dispose() => _backend?.Stop();

        private static string FindRoot()
        {
            var dir = new System.IO.DirectoryInfo(Environment.CurrentDirectory);
            while (!System.IO.File.Exists(System.IO.Path.Combine(dir.FullName, "AddIn.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
