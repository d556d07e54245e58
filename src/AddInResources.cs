using System.Drawing;
using System.IO;
using System.Reflection;

namespace Cad2OdooAddIn
{
    public static class AddInResources
    {
        // Assembly que contiene los recursos embebidos
        static readonly Assembly _assembly = typeof(AddInResources).Assembly;

        /// <summary>
        /// Carga un Bitmap desde los recursos embebidos o desde archivos PNG adyacentes
        /// como fallback en caso de que los recursos no estén embebidos.
        /// </summary>
        static Bitmap LoadBitmap(string resourceName)
        {
            // Any exception, such as a corrupt PNG, skips the remaining fallbacks and yields the
            // placeholder.
            try
            {
                // 1) Intenta cargar como recurso embebido del assembly
                // El nombre del recurso incluye el namespace: Cad2OdooAddIn.Resources.sc8_main.png
                string resourcePath = $"Cad2OdooAddIn.Resources.{resourceName}.png";
                using (Stream stream = _assembly.GetManifestResourceStream(resourcePath))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }

                // 2) Fallback: busca el archivo PNG en la carpeta Resources junto al DLL
                string assemblyDir = Path.GetDirectoryName(_assembly.Location);
                // Location is empty when the assembly was loaded from memory, so the file
                // fallbacks are skipped.
                if (!string.IsNullOrEmpty(assemblyDir))
                {
                    string filePath = Path.Combine(assemblyDir, "Resources", resourceName + ".png");
                    // The Resources subfolder wins over a file of the same name beside the DLL.
                    if (File.Exists(filePath))
                    {
                        // A Bitmap built from a path keeps the file locked while it lives.
                        return new Bitmap(filePath);
                    }

                    // 3) Fallback alternativo: en el mismo directorio sin subcarpeta
                    string filePath2 = Path.Combine(assemblyDir, resourceName + ".png");
                    if (File.Exists(filePath2))
                    {
                        return new Bitmap(filePath2);
                    }
                }
            }
            catch
            {
                // Si todo falla devuelve un bitmap vacío para evitar crashes
            }

            // The blank 32x32 image keeps toolbar slots sized even when nothing is found.
            return new Bitmap(32, 32);
        }

        /// <summary>
        /// Each access builds a new Bitmap, so callers own it and should dispose it; repeated reads
        /// reload the image every time.
        /// </summary>
        public static Bitmap sc8_main   => LoadBitmap("sc8_main");
        public static Bitmap sc8_sync   => LoadBitmap("sc8_sync");
        public static Bitmap sc8_edit   => LoadBitmap("sc8_edit");
        public static Bitmap sc8_shield => LoadBitmap("sc8_shield");
        public static Bitmap sc8_config => LoadBitmap("sc8_config");
    }
}
