/*
 * Builds the component data sent for synchronisation from a SolidWorks model's custom properties,
 * and captures a thumbnail of the model as a Base64 JPEG. Text values are read in a fixed order of
 * property names, and the first value that is not blank wins. If none is found, the description
 * falls back to the part number, and an assembly's provisioning type defaults to "Fabricar". The
 * image is taken from the file's preview bitmap first and from a temporary SaveBMP export second.
 * Both paths feed GetOptimizedImageBase64, and any failure ends in null instead of an exception.
 */
using System;
using System.Drawing;
using System.IO;
using Xarial.XCad.SolidWorks;

namespace Cad2OdooAddIn
{
    public partial class OdooSyncAddIn : SwAddInEx
    {
        /// <summary>
        /// Tries "Description" and then "Descripcion" on the model. If both are blank, or the model
        /// is null, it returns partNumber as given, so the result is blank only when partNumber is.
        /// </summary>
        private static string GetComponentDescription(dynamic comp, dynamic modelDoc, string configName, string partNumber)
        {
            string res = "";
            if (modelDoc != null)
            {
                res = GetSafeModelProperty(modelDoc, "Description", configName);
                if (string.IsNullOrWhiteSpace(res))
                {
                    res = GetSafeModelProperty(modelDoc, "Descripcion", configName);
                }
            }
            if (string.IsNullOrWhiteSpace(res))
            {
                res = partNumber;
            }
            return res;
        }

        /// <summary>
        /// Lookup order is the property named by PropTipoAprovisionamiento, then "MakeOrBuy", then
        /// "TipoAprovisionamiento". A part with none of them returns the last blank lookup, while
        /// an assembly gets "Fabricar".
        /// </summary>
        private static string GetComponentTipoAprovisionamiento(dynamic modelDoc, string configName, bool isAssembly)
        {
            string res = "";
            if (modelDoc != null)
            {
                res = GetSafeModelProperty(modelDoc, PropTipoAprovisionamiento, configName);
                if (string.IsNullOrWhiteSpace(res))
                {
                    res = GetSafeModelProperty(modelDoc, "MakeOrBuy", configName);
                }
                if (string.IsNullOrWhiteSpace(res))
                {
                    res = GetSafeModelProperty(modelDoc, "TipoAprovisionamiento", configName);
                }
            }
            if (string.IsNullOrWhiteSpace(res) && isAssembly)
            {
                res = "Fabricar";
            }
            return res;
        }

        /// <summary>
        /// Captura la miniatura del documento SolidWorks y la comprime a un JPEG de como máximo 400x400 px y calidad 75.
        /// Prioriza GetPreviewBitmap (funciona sin ventana activa) sobre SaveBMP.
        /// </summary>
        private static string CaptureModelImageBase64(dynamic swApp, dynamic swModel, string filePath = null, string configName = null)
        {
            // 1. Prioridad: Usar GetPreviewBitmap (está diseñado específicamente para documentos en segundo plano)
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            {
                try
                {
                    // A null configName is passed as an empty string. The returned COM picture is
                    // converted to an Image below.
                    object comRes = CallComMethod(swApp, "GetPreviewBitmap", filePath, configName ?? "");
                    if (comRes != null)
                    {
                        // The using disposes the converted preview even when the method returns
                        // from inside it.
                        using (Image preview = AxHostConverter.PictureDispToImage(comRes))
                        {
                            if (preview != null)
                            {
                                string b64 = GetOptimizedImageBase64(preview, 400, 400, 75L);
                                // An empty encoding does not end the method; control falls through
                                // to the SaveBMP path.
                                if (!string.IsNullOrEmpty(b64)) return b64;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // 2. Alternativa secundaria: SaveBMP exportando de la ventana activa
            if (swModel != null)
            {
                // A new GUID gives each call its own temporary file, so parallel captures do not
                // overwrite each other. The finally block removes the file on every outcome.
                string tempPath = Path.Combine(Path.GetTempPath(), $"sw_img_{Guid.NewGuid():N}.bmp");
                try
                {
                    bool success = false;
                    try
                    {
                        object saveBmpRes = CallComMethod(swModel, "SaveBMP", tempPath, 400, 400);
                        bool res = false;
                        // A result that is not a bool counts as false. A false result is still
                        // accepted if the file exists and has a nonzero length.
                        if (saveBmpRes is bool) res = (bool)saveBmpRes;
                        if (res)
                        {
                            success = true;
                        }
                        else if (File.Exists(tempPath) && new FileInfo(tempPath).Length > 0)
                        {
                            success = true;
                        }
                    }
                    catch { }

                    if (success && File.Exists(tempPath))
                    {
                        // The image is loaded through a FileStream inside using blocks, so the
                        // file handle is closed before the finally block tries to delete it.
                        using (var fs = new FileStream(tempPath, FileMode.Open, FileAccess.Read))
                        using (Image original = Image.FromStream(fs))
                        {
                            return GetOptimizedImageBase64(original, 400, 400, 75L);
                        }
                    }
                }
                catch { }
                finally
                {
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }
            }

            // Reached only when neither the preview nor the export produced an encoded image.
            return null;
        }

        /// <summary>
        /// Redimensiona una imagen manteniendo la proporción original sobre fondo blanco,
        /// y la serializa en formato JPEG comprimido en Base64.
        /// </summary>
        private static string GetOptimizedImageBase64(Image originalImage, int maxWidth = 400, int maxHeight = 400, long quality = 75L)
        {
            if (originalImage == null) return null;
            try
            {
                int origW = originalImage.Width;
                int origH = originalImage.Height;
                if (origW <= 0 || origH <= 0) return null;

                // The smaller ratio keeps the aspect ratio. For example, 800x600 gives ratios 0.5
                // and 0.667, so the output is 400x300. The ratio is not capped at 1, so a 200x100
                // image is enlarged to 400x200.
                float ratioX = (float)maxWidth / origW;
                float ratioY = (float)maxHeight / origH;
                float ratio = Math.Min(ratioX, ratioY);

                // The floor of 1 stops truncation to zero on extreme shapes. For example, 4000x2
                // gives ratio 0.1, so the height of 0.2 becomes 1 pixel.
                int newWidth = Math.Max(1, (int)(origW * ratio));
                int newHeight = Math.Max(1, (int)(origH * ratio));

                // The 24-bit format has no alpha channel. The white clear therefore shows through
                // any transparent pixels of the source once it is drawn over the whole rectangle.
                using (var finalBmp = new System.Drawing.Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    using (var g = System.Drawing.Graphics.FromImage(finalBmp))
                    {
                        g.Clear(System.Drawing.Color.White); // Fondo blanco absoluto
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                        g.DrawImage(originalImage, new System.Drawing.Rectangle(0, 0, newWidth, newHeight));
                    }

                    using (var ms = new MemoryStream())
                    {
                        var jpgEncoder = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
                        // Without an encoder, the bitmap is saved as JPEG at the library's default
                        // quality, and the quality argument is ignored.
                        if (jpgEncoder != null)
                        {
                            using (var encoderParams = new System.Drawing.Imaging.EncoderParameters(1))
                            {
                                encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                                finalBmp.Save(ms, jpgEncoder, encoderParams);
                            }
                        }
                        else
                        {
                            finalBmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }

                        // Any GDI+ or encoding error from here on is caught below and turned into
                        // null.
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch { return null; }
        }
    }
}
