// The start: does the host application's part and no more. It creates the stand-in application,
// loads the add-in from its assembly and connects it, opens the model given on the command line,
// clicks the named command and prints the custom properties of the active document and its
// components, as the host's property panel shows them.
using System;
using System.Linq;
using System.Reflection;
using CadHost;
using Xarial.XCad.SolidWorks;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Usage: Host.exe model-file [SyncBom|EditProperties|EnsureProperties|Configurar]
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var app = new HostApplication();
            var addInType = Assembly.Load("OdooSyncAddIn").GetTypes().Single(t => typeof(SwAddInEx).IsAssignableFrom(t));
            var addIn = (SwAddInEx)Activator.CreateInstance(addInType);
            addIn.ConnectToSW(app, 1);

            int err = 0, warn = 0;
            if (app.OpenDoc6(args[0], 0, 0, string.Empty, ref err, ref warn) == null)
            {
                Console.Error.WriteLine("No se pudo abrir " + args[0]);
                return 1;
            }
            if (args.Length > 1 && !app.ClickCommand(args[1]))
            {
                Console.Error.WriteLine("Comando desconocido: " + args[1]);
                return 1;
            }

            var active = (HostModel)app.IActiveDoc2;
            var models = new[] { active }.Concat(((active as HostAssembly)?.GetComponents(false) as object[] ?? new object[0])
                .Select(c => ((HostComponent)c).GetModelDoc2()).OfType<HostModel>()).Distinct();
            foreach (var model in models)
            {
                Console.WriteLine($"\n== {model.GetTitle()} ==");
                Print("Documento", model.DocumentProperties);
                foreach (var cfg in model.Configurations) Print(cfg.Name, cfg.Properties);
            }
            return 0;
        }

        private static void Print(string scope, HostPropertyManager properties)
        {
            foreach (var (name, type, value) in properties.List())
                Console.WriteLine($"  [{scope}] {name} ({type}) = {value}");
        }
    }
}
