/*
 * Defines the add-in's command group for xCAD. Each enum member becomes one command, and its
 * Title, Description and Icon attributes give the label, tooltip text and image from
 * AddInResources. The attributes on the enum itself name and picture the whole group.
 */
using System.ComponentModel;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xarial.XCad;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.SolidWorks;

namespace Cad2OdooAddIn
{
    [Title("SC8Shape - CAD2Odoo")]
    [Icon(typeof(AddInResources), nameof(AddInResources.sc8_main))]
    public enum OdooCommands_e
    {
        [Title("Enviar a Odoo")]
        [Description("Sincroniza la estructura BOM y componentes hacia Odoo")]
        [Icon(typeof(AddInResources), nameof(AddInResources.sc8_sync))]
        SyncBom,
        
        [Title("Editar Propiedades CAD")]
        [Description("Edita las propiedades personalizadas sincronizables del documento CAD")]
        [Icon(typeof(AddInResources), nameof(AddInResources.sc8_edit))]
        EditProperties,
        
        [Title("Asegurar Propiedades")]
        [Description("Asegura la creación de las propiedades requeridas en el modelo activo")]
        [Icon(typeof(AddInResources), nameof(AddInResources.sc8_shield))]
        EnsureProperties,
        
        [Title("Configurar API Key")]
        [Description("Configura el API Key y la URL del servicio SaaS de CAD2Odoo")]
        [Icon(typeof(AddInResources), nameof(AddInResources.sc8_config))]
        Configurar
    }
}
