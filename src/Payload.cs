/*
 * Describes the JSON body sent for a BOM sync. A BomPayload carries an assembly's part number, its
 * description and its list of ComponentPayload entries. It can also carry a PDF, an image, a
 * procurement type, custom properties and nested SubBoms for sub-assemblies. Each component can
 * carry its own exported files as base64 text, including DrawingExport entries with PDF, DWG or
 * SLDDRW content. Optional members use NullValueHandling.Ignore, so a null value leaves its key
 * out of the JSON instead of sending null.
 */
using Newtonsoft.Json;

// ====== Modelo de datos JSON ======
namespace Cad2OdooAddIn
{
    public class DrawingExport
    {
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;

        [JsonProperty("pdf_base64", NullValueHandling = NullValueHandling.Ignore)]
        public string? Pdf { get; set; }

        [JsonProperty("dwg_base64", NullValueHandling = NullValueHandling.Ignore)]
        public string? Dwg { get; set; }

        [JsonProperty("slddrw_base64", NullValueHandling = NullValueHandling.Ignore)]
        public string? Slddrw { get; set; }
    }

    public class BomPayload
    {
        [JsonProperty("assembly_part_number")] public string AssemblyPartNumber { get; set; } = string.Empty;
        [JsonProperty("assembly_description")] public string AssemblyDescription { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so the components key is always written, as [] when nothing is
        /// added.
        /// </summary>
        [JsonProperty("components")] public System.Collections.Generic.List<ComponentPayload> Components { get; set; } = new();

        // Campos opcionales de cabecera (BOM normal)
        [JsonProperty("pdf_base64", NullValueHandling = NullValueHandling.Ignore)]
        public string? PdfBase64 { get; set; }

        [JsonProperty("tipo_aprovisionamiento", NullValueHandling = NullValueHandling.Ignore)]
        public string? TipoAprovisionamiento { get; set; }

        [JsonProperty("image_base64", NullValueHandling = NullValueHandling.Ignore)]
        public string? ImageBase64 { get; set; }

        [JsonProperty("custom_properties", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.Dictionary<string, string>? CustomProperties { get; set; }

        /// <summary>
        /// Makes the type recursive: each sub-BOM is a full BomPayload with its own components and
        /// maybe further sub_boms. The JSON then nests as deep as the tree that fills it.
        /// </summary>
        [JsonProperty("sub_boms", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<BomPayload>? SubBoms { get; set; }
    }

    public class ComponentPayload
    {
        [JsonProperty("part_number")] public string PartNumber { get; set; } = string.Empty;
        [JsonProperty("description")] public string Description { get; set; } = string.Empty;
        /// <summary>
        /// A double, so fractional quantities pass through as they are, and a whole number such as
        /// 2 is written as 2.0.
        /// </summary>
        [JsonProperty("quantity")] public double Quantity { get; set; }

        [JsonProperty("tipo_aprovisionamiento", NullValueHandling = NullValueHandling.Ignore)]
        public string? TipoAprovisionamiento { get; set; }

        [JsonProperty("image_base64", NullValueHandling = NullValueHandling.Ignore)]
        public string? ImageBase64 { get; set; }

        /// <summary>
        /// Unlike the optional fields, this key is always written, as false when never set.
        /// </summary>
        [JsonProperty("is_sheet_metal")]
        public bool IsSheetMetal { get; set; }

        [JsonProperty("drawings", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<DrawingExport>? Drawings { get; set; }

        [JsonProperty("step_base64", NullValueHandling = NullValueHandling.Ignore)]
        public string? StepBase64 { get; set; }

        /// <summary>
        /// The filename travels beside the base64 content because the encoded bytes carry no name.
        /// Each of the two is left out on its own when null.
        /// </summary>
        [JsonProperty("step_filename", NullValueHandling = NullValueHandling.Ignore)]
        public string? StepFilename { get; set; }

        [JsonProperty("dxf_base64", NullValueHandling = NullValueHandling.Ignore)]
        public string? DxfBase64 { get; set; }

        [JsonProperty("dxf_filename", NullValueHandling = NullValueHandling.Ignore)]
        public string? DxfFilename { get; set; }

        [JsonProperty("custom_properties", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.Dictionary<string, string>? CustomProperties { get; set; }
    }
}
