// Small working replacement for the add-in's web backend, which is not ours to have: an HTTP
// server on 127.0.0.1 that answers the licence check (always refused, carrying the tenant's rule
// lists from a JSON file) and receives BOMs (each kept as a file, answered with a summary of it).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public class BackendServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _rulesFile;
        private readonly string _bomFolder;
        private int _received;

        public BackendServer(int port, string rulesFile, string bomFolder)
        {
            _rulesFile = rulesFile;
            _bomFolder = bomFolder;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            Directory.CreateDirectory(_bomFolder);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try { Handle(_listener.GetContext()); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        private void Handle(HttpListenerContext ctx)
        {
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            if (ctx.Request.HttpMethod != "POST")
                Reply(ctx, 405, Detail("Method Not Allowed"));
            else if (path == "/api/v1/licenses/validate")
                Reply(ctx, 200, ValidateLicense());
            else if (path == "/api/v1/sync-bom")
                SyncBom(ctx, body);
            else
                Reply(ctx, 404, Detail("Not Found"));
        }

        /// <summary>
        /// Refuses every key; the tenant's rule lists travel with the refusal.
        /// </summary>
        private JObject ValidateLicense()
        {
            var reply = File.Exists(_rulesFile) ? JObject.Parse(File.ReadAllText(_rulesFile)) : new JObject();
            reply["valid"] = false;
            reply["status"] = "invalid";
            reply["message"] = "Licencia no válida: este servidor de pruebas no concede licencias.";
            return reply;
        }

        private void SyncBom(HttpListenerContext ctx, string body)
        {
            if (string.IsNullOrWhiteSpace(ctx.Request.Headers["x-tenant-key"]))
            {
                Reply(ctx, 401, Detail("Falta la cabecera x-tenant-key."));
                return;
            }
            JObject bom;
            try
            {
                bom = JObject.Parse(body);
                if (!(bom["components"] is JArray)) throw new JsonException("falta la lista 'components'");
            }
            catch (Exception ex)
            {
                Reply(ctx, 422, Detail("JSON de BOM no válido: " + ex.Message));
                return;
            }
            int n = Interlocked.Increment(ref _received);
            File.WriteAllText(Path.Combine(_bomFolder, $"bom_{DateTime.Now:yyyyMMdd_HHmmss}_{n}.json"), body, Encoding.UTF8);
            Reply(ctx, 200, new JObject
            {
                ["status"] = "ok",
                ["assembly_part_number"] = bom["assembly_part_number"],
                ["components"] = ((JArray)bom["components"]).Count,
                ["sub_boms"] = bom.Descendants().OfType<JProperty>().Where(p => p.Name == "sub_boms").Sum(p => (p.Value as JArray)?.Count ?? 0),
                ["files"] = bom.Descendants().OfType<JProperty>().Count(p => p.Name.EndsWith("_base64") && p.Value.Type == JTokenType.String)
            });
        }

        private static JObject Detail(string message) => new JObject { ["detail"] = message };

        private static void Reply(HttpListenerContext ctx, int status, JObject json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.KeepAlive = false;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// Usage: Backend.exe port rules.json bom-folder
        /// </summary>
        public static void Main(string[] args)
        {
            var server = new BackendServer(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine($"Backend de pruebas en http://127.0.0.1:{args[0]}/api/v1/sync-bom (BOM recibidas en {args[2]})");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
