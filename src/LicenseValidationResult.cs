/*
 * Holds the license check response that Newtonsoft.Json reads into these properties by their
 * snake_case keys: whether the license is valid, its status and message, optional company, plan
 * and expiry details, and optional lists of property names for CAD, STEP, PDF and drawing editing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cad2OdooAddIn
{
    public class LicenseValidationResult
    {
        [JsonProperty("valid")]
        public bool Valid { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;

        [JsonProperty("company_name")]
        public string? CompanyName { get; set; }

        [JsonProperty("plan_name")]
        public string? PlanName { get; set; }

        [JsonProperty("expires_at")]
        public string? ExpiresAt { get; set; }

        /// <summary>
        /// A plain int, so it stays 0 when the response has no days_remaining key.
        /// </summary>
        [JsonProperty("days_remaining")]
        public int DaysRemaining { get; set; }

        [JsonProperty("cad_properties")]
        public List<string>? CadProperties { get; set; }

        /// <summary>
        /// Maps each CAD property name to its list of allowed values, and stays null when the key
        /// is absent.
        /// </summary>
        [JsonProperty("cad_properties_options")]
        public Dictionary<string, List<string>>? CadPropertiesOptions { get; set; }

        [JsonProperty("cad_property_types")]
        public Dictionary<string, string>? CadPropertyTypes { get; set; }
        [JsonProperty("step_properties")]
        public List<string>? StepProperties { get; set; }
        [JsonProperty("pdf_properties")]
        public List<string>? PdfProperties { get; set; }
        [JsonProperty("drawing_edit_properties")]
        public List<string>? DrawingEditProperties { get; set; }
    }
}
