/*
 * Resolves a part number for a component by trying several custom property names on the model
 * document, then a value taken from the named configuration, then a caller-supplied fallback. The
 * first non-blank value wins, so later sources are consulted only when earlier ones yield nothing.
 */
using System;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.Base.Attributes;

namespace Cad2OdooAddIn
{
    public partial class OdooSyncAddIn : SwAddInEx
    {
        // =====================================================================
        // LÓGICA HÉREDADA: BUSCADOR DE NÚMERO DE PARTE (RESISTENTE A ENSAMBLES)
        // =====================================================================

        private static string GetComponentPartNumber(dynamic comp, dynamic modelDoc, string configName, string fallbackCode)
        {
            // Starting empty means a null modelDoc skips every lookup and ends at the fallback.
            string resultPn = string.Empty;

            if (modelDoc != null)
            {
                // Property names are tried in a fixed order: if PartNumber is blank but Referencia
                // is set, Referencia is returned.
                resultPn = GetSafeModelProperty(modelDoc, "PartNumber", configName);
                if (string.IsNullOrWhiteSpace(resultPn))
                {
                    resultPn = GetSafeModelProperty(modelDoc, "Numero_Parte", configName);
                }
                if (string.IsNullOrWhiteSpace(resultPn))
                {
                    resultPn = GetSafeModelProperty(modelDoc, "Referencia", configName);
                }
                if (string.IsNullOrWhiteSpace(resultPn))
                {
                    resultPn = GetSafeModelProperty(modelDoc, "Reference", configName);
                }
            }

            // Si el modelo no tiene la propiedad, usamos el nombre de la configuración
            if (string.IsNullOrWhiteSpace(resultPn) && modelDoc != null && !string.IsNullOrWhiteSpace(configName))
            {
                // Any exception from the configuration lookup is swallowed, leaving resultPn blank
                // so the fallback applies.
                try
                {
                    dynamic cfgObj = CallComMethod(modelDoc, "GetConfigurationByName", configName);
                    if (cfgObj != null)
                    {
                        // Only option values 1 and 3 change the result; any other value leaves
                        // resultPn blank.
                        int bomOpt = (int)cfgObj.BOMPartNoOption;
                        if (bomOpt == 3)
                        {
                            string alt = cfgObj.AlternateName;
                            // A blank alternate name also leaves resultPn blank.
                            if (!string.IsNullOrWhiteSpace(alt)) resultPn = alt.Trim();
                        }
                        else if (bomOpt == 1 && !string.IsNullOrWhiteSpace(configName))
                        {
                            resultPn = configName.Trim();
                        }
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(resultPn))
            {
                // fallbackCode is returned exactly as given, even if it is null or blank.
                resultPn = fallbackCode;
            }

            return resultPn;
        }
    }
}
