/*
 * Shows a modal Windows Forms dialog for editing the custom properties of the active SolidWorks
 * part, assembly or drawing, one configuration at a time. It first finds the active model. If an
 * API key is stored, it refreshes the configured property names, options and types from the
 * backend. It then builds the list of properties, groups them into two-column rows, and creates
 * one editable combo per property. The values of the selected configuration are loaded into the
 * combos. On Save, the combo texts are written to that configuration, or to the document and every
 * configuration. The cut configuration may also be stored, and the model is flagged as modified.
 * The method then either starts the BOM sync command or reports how many properties were saved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.UI;
using Xarial.XCad.UI.Commands;
using Xarial.XCad.SolidWorks.UI.Commands;
using Xarial.XCad.Base;
using System.Linq;
using Xarial.XCad.Documents;
using Xarial.XCad.SolidWorks.Documents;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace Cad2OdooAddIn
{
    public partial class OdooSyncAddIn : SwAddInEx
    {
            /// <summary>
            /// Takes no input and returns nothing. The outer catch turns any exception from the
            /// body into a message box, so failures end in a message and do not reach the command
            /// caller.
            /// </summary>
            private void ShowEditPropertiesDialog()
            {
                try
                {
                    // The raw SolidWorks COM application object from the xCAD host. All later
                    // model and property calls go through the COM interfaces reached from it.
                    var swApp = Application.Sw;
                    if (swApp == null)
                    {
                        Application.ShowMessageBox("Error: No se pudo obtener la instancia COM de SolidWorks.",
                            Xarial.XCad.Base.Enums.MessageBoxIcon_e.Info, Xarial.XCad.Base.Enums.MessageBoxButtons_e.Ok);
                        return;
                    }

                    // 1) Get ACTIVE DOCUMENT
                    IModelDoc2 swModel = swApp.IActiveDoc2 ?? swApp.ActiveDoc as IModelDoc2;
                    // If both COM active-document lookups return null, the xCAD document
                    // collection is tried next. Its Active wrapper exposes the same IModelDoc2
                    // through Model.
                    if (swModel == null)
                    {
                        var activeDoc = Application.Documents.Active;
                        if (activeDoc != null)
                            swModel = activeDoc.Model;
                    }

                    // If there is still no model, there is nothing to read or write, so the dialog
                    // is not built.
                    if (swModel == null)
                    {
                        Application.ShowMessageBox("No hay ningún documento activo en SolidWorks. Abre una pieza o ensamblaje y vuelve a intentar.",
                            Xarial.XCad.Base.Enums.MessageBoxIcon_e.Info, Xarial.XCad.Base.Enums.MessageBoxButtons_e.Ok);
                        return;
                    }

                    // 2) Fetch latest configured properties from Odoo Backend List
                    string storedApiKey = GetStoredApiKey();
                    // The URL is passed on without checks. Only the key decides whether the
                    // backend is contacted.
                    string backendUrl = GetStoredBackendUrl();
                    // The refresh is best effort. The empty catch means a failed validation call
                    // leaves the previously saved property lists in place, and the dialog still
                    // opens with them.
                    if (!string.IsNullOrWhiteSpace(storedApiKey))
                    {
                        try
                        {
                            // A null result skips all three saves, so the stored settings stay as
                            // they were.
                            LicenseValidationResult result = ValidateLicenseSync(backendUrl, storedApiKey);
                            if (result != null) {
                                // Each list is saved only when the response carries it. A response
                                // without options, for example, does not clear the stored options.
                                if (result.CadProperties != null)
                                    SaveConfiguredCadProperties(result.CadProperties);
                                if (result.CadPropertiesOptions != null)
                                    SaveConfiguredCadPropertiesOptions(result.CadPropertiesOptions);
                                if (result.CadPropertyTypes != null)
                                    SaveConfiguredCadPropertyTypes(result.CadPropertyTypes);
                            }
                        }
                        catch { }
                    }

                    // Dynamically construct the list of properties to show (TipoAprovisionamiento and Precio First!)
                    List<string> propertiesToShow = new List<string> { PropTipoAprovisionamiento };
                    // Las propiedades marcadas como «Solo para ensamblaje» no se ofrecen en piezas.
                    bool isAssemblyContext = swModel.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY;
                    // The types are read once, after the refresh above, and are used only to
                    // filter out assembly-only properties outside assemblies.
                    var propertyTypesForDialog = GetConfiguredCadPropertyTypes();
                    foreach (var cp in GetConfiguredCadProperties())
                    {
                        // Because isAssemblyContext is true only for assemblies, assembly-only
                        // properties are also skipped for drawings, not just for parts.
                        if (!isAssemblyContext && IsAssemblyOnlyProperty(propertyTypesForDialog, cp)) continue;
                        // Names are trimmed and de-duplicated ignoring case, and blank names are
                        // dropped. For example, " Pintado " followed by "pintado" yields one
                        // entry, "Pintado".
                        if (!string.IsNullOrWhiteSpace(cp) && !propertiesToShow.Contains(cp.Trim(), StringComparer.OrdinalIgnoreCase))
                            propertiesToShow.Add(cp.Trim());
                    }
                    // This guarantees a base price field. Together with the first element, the
                    // list always holds the supply-type property first and "Precio" somewhere
                    // after it.
                    if (!propertiesToShow.Contains("Precio", StringComparer.OrdinalIgnoreCase))
                        propertiesToShow.Add("Precio");

                    // Maps a property name to its dropdown choices. It is consulted per combo in
                    // createTableCombo; properties without an entry get the built-in defaults
                    // there.
                    Dictionary<string, List<string>> optionsMap = GetConfiguredCadPropertiesOptions();

                    // Read current model (assembly level fallback)
                    var modelExt = swModel.Extension;
                    // Stays null if the manager cannot be obtained. Every document-level write
                    // below checks for null and is skipped in that case.
                    CustomPropertyManager docCpm = null;
                    try
                    {
                        // In the SolidWorks API, an empty configuration name selects the
                        // document-level custom properties rather than those of a configuration.
                        docCpm = modelExt != null ? modelExt.get_CustomPropertyManager("") : null;
                    }
                    catch { }

                    // Used in the header label, the diagnostic log lines and the final summary
                    // message.
                    string docTitle = GetSafeTitle(swModel);
                    // Drawings and any other type fall into the generic "Documento" label.
                    string docTypeStr = swModel.GetType() == (int)swDocumentTypes_e.swDocPART ? "Pieza" :
                                        swModel.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY ? "Ensamblaje" : "Documento";

                    // Stays empty when there is no active configuration or the call throws. The
                    // empty value is later used as the last fallback for the target configuration.
                    string activeConfigName = string.Empty;
                    try { activeConfigName = swModel.GetActiveConfiguration() is SolidWorks.Interop.sldworks.Configuration aConf ? (aConf.Name ?? string.Empty) : string.Empty; } catch { }

                    // Leer todas las configuraciones del modelo
                    string[] cfgNames = null;
                    // The COM call returns an object. The as-cast yields null instead of throwing
                    // if the result is not a string array.
                    try { cfgNames = swModel.GetConfigurationNames() as string[]; } catch { }
                    List<string> configNames = new List<string>();
                    // Blank names are dropped and duplicates ignoring case are skipped. The first
                    // spelling of each name is the one kept.
                    if (cfgNames != null)
                    {
                        foreach (var cn in cfgNames)
                        {
                            if (!string.IsNullOrWhiteSpace(cn) && !configNames.Contains(cn, StringComparer.OrdinalIgnoreCase))
                                configNames.Add(cn.Trim());
                        }
                    }
                    // If the model reports no configurations, the combo still offers the active
                    // one, when it is known.
                    if (configNames.Count == 0 && !string.IsNullOrWhiteSpace(activeConfigName))
                        configNames.Add(activeConfigName.Trim());

                    // Organize properties to pair Tipo and Precio on the same row
                    List<(string Left, string Right)> tableRows = new List<(string, string)>();
                    // Tracks every property already placed in a cell, ignoring case, so that each
                    // property gets exactly one combo.
                    HashSet<string> handledProps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Buscar TipoAprovisionamiento y Precio (Precio base)
                    string pricePropName = propertiesToShow.FirstOrDefault(p => !handledProps.Contains(p) && p.Equals("Precio", StringComparison.OrdinalIgnoreCase));
                    // The base price found just above is always present, so the first row is
                    // supply type on the left and base price on the right.
                    if (propertiesToShow.Contains(PropTipoAprovisionamiento, StringComparer.OrdinalIgnoreCase))
                    {
                        tableRows.Add((PropTipoAprovisionamiento, pricePropName));
                        handledProps.Add(PropTipoAprovisionamiento);
                        if (pricePropName != null) handledProps.Add(pricePropName);
                    }

                    // Si hay propiedades de Precio por material (ej. Precio_Acero, Precio_Aluminio), emparejarlas
                    foreach (var p in propertiesToShow)
                    {
                        // Properties already paired, either as a left cell or as a matched price,
                        // are not placed again.
                        if (handledProps.Contains(p)) continue;

                        // Only properties whose names do not start with "Precio" or "Coste" become
                        // left cells here. Price and cost names are left for matching or for the
                        // final pass.
                        if (!p.StartsWith("Precio", StringComparison.OrdinalIgnoreCase) && !p.StartsWith("Coste", StringComparison.OrdinalIgnoreCase))
                        {
                            // Takes the first unplaced price in list order that equals "Precio_X",
                            // "Precio X" or "PrecioX", or any Precio/Coste name containing X. For
                            // example, "Acero" pairs with "Precio_Acero", and "Pintura" would also
                            // pair with "Coste Pintura".
                            string matchPrecio = propertiesToShow.FirstOrDefault(x => !handledProps.Contains(x) && (
                                x.Equals("Precio_" + p, StringComparison.OrdinalIgnoreCase) ||
                                x.Equals("Precio " + p, StringComparison.OrdinalIgnoreCase) ||
                                x.Equals("Precio" + p, StringComparison.OrdinalIgnoreCase) ||
                                ((x.StartsWith("Precio", StringComparison.OrdinalIgnoreCase) || x.StartsWith("Coste", StringComparison.OrdinalIgnoreCase)) && x.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)
                            ));

                            // A non-price property gets its own row even when no price matches;
                            // its right cell is then null and stays empty in the grid.
                            tableRows.Add((p, matchPrecio));
                            handledProps.Add(p);
                            if (matchPrecio != null) handledProps.Add(matchPrecio);
                        }
                    }

                    // Rellenar propiedades restantes en parejas
                    List<string> remainingProps = propertiesToShow.Where(p => !handledProps.Contains(p)).ToList();
                    // Remaining names are packed two per row. For example, [Precio_X, Coste_Y,
                    // Precio_Z] gives rows (Precio_X, Coste_Y) and (Precio_Z, null).
                    for (int i = 0; i < remainingProps.Count; i += 2)
                    {
                        string p1 = remainingProps[i];
                        string p2 = (i + 1 < remainingProps.Count) ? remainingProps[i + 1] : null;
                        tableRows.Add((p1, p2));
                        handledProps.Add(p1);
                        if (p2 != null) handledProps.Add(p2);
                    }

                    // --- CONSTRUCCIÓN DE LA VENTANA ---
                    Color  clrFormBg = Color.FromArgb(241, 245, 249);     // slate-100
                    Color  clrCardBg = Color.FromArgb(248, 250, 252);     // slate-50
                    Color  clrLabel = Color.FromArgb(51, 65, 85);       // slate-700
                    Color  clrSubLabel = Color.FromArgb(71, 85, 105);    // slate-600

                    // TopMost keeps the dialog above the SolidWorks window. AutoScaleMode is None
                    // because every size is scaled by hand through S below.
                    Form propForm = new Form
                    {
                        Text = "Propiedades de Fabricación - CAD2Odoo",
                        FormBorderStyle = FormBorderStyle.FixedDialog,
                        StartPosition = FormStartPosition.CenterScreen,
                        MaximizeBox = false,
                        MinimizeBox = false,
                        TopMost = true,
                        ShowInTaskbar = false,
                        Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                        BackColor = Color.White,
                        AutoScaleMode = AutoScaleMode.None
                    };

                    // The finally block disposes the form whether building and showing it
                    // succeeded or threw. The outer catch then reports the exception.
                    try
                    {
                        // Escalado a la densidad de pantalla (DPI): las medidas se derivan del DPI real
                        // del formulario y el tamaño de cliente se calcula en consecuencia.
                        float dpiScale;
                        // The scale never drops below 1, so displays at 96 DPI or lower use the
                        // sizes as written. At 144 DPI the scale is 1.5.
                        using (Graphics dpiGraphics = propForm.CreateGraphics()) dpiScale = Math.Max(1f, dpiGraphics.DpiX / 96f);
                        // Rounds a 96-DPI pixel value to the current scale. For example, at a
                        // scale of 1.5, S(640) = 960 and S(14) = 21.
                        Func<int, int> S = (int v) => (int)Math.Round(v * dpiScale);
                        // This is only the starting size. The Load handler recomputes the height
                        // from the content.
                        propForm.ClientSize = new Size(S(640), S(420));

                        // Construir UI desde contenedor estable
                        TableLayoutPanel pnlHeader = new TableLayoutPanel
                        {
                            Dock = DockStyle.Top,
                            AutoSize = true,
                            AutoSizeMode = AutoSizeMode.GrowAndShrink,
                            ColumnCount = 2,
                            RowCount = 3,
                            BackColor = clrFormBg,
                            Padding = new Padding(S(14), S(10), S(14), S(10))
                        };
                        // Column 0 fits the "Configuración:" label, and column 1 takes the rest of
                        // the width for the configuration combo.
                        pnlHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                        pnlHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                        pnlHeader.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                        pnlHeader.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                        pnlHeader.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                        Label lblInfo = new Label
                        {
                            Text = docTypeStr + ": " + docTitle,
                            AutoSize = true,
                            Anchor = AnchorStyles.Left,
                            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                            ForeColor = Color.FromArgb(15, 23, 42),
                            Margin = new Padding(S(2), 0, 0, S(8))
                        };
                        // The document title sits in row 0 across both columns, above the
                        // configuration selector.
                        pnlHeader.Controls.Add(lblInfo, 0, 0);
                        pnlHeader.SetColumnSpan(lblInfo, 2);

                        Label lblConfigTag = new Label
                        {
                            Text = "Configuración:",
                            AutoSize = true,
                            Anchor = AnchorStyles.Left,
                            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                            ForeColor = clrSubLabel,
                            Margin = new Padding(S(2), 0, S(10), 0)
                        };
                        pnlHeader.Controls.Add(lblConfigTag, 0, 1);

                        ComboBox cmbSelectedConfig = new ComboBox
                        {
                            Anchor = AnchorStyles.Left | AnchorStyles.Right,
                            DropDownStyle = ComboBoxStyle.DropDownList,
                            Margin = new Padding(0)
                        };
                        pnlHeader.Controls.Add(cmbSelectedConfig, 1, 1);

                        // Rellenar configuraciones disponibles
                        foreach (var cName in configNames)
                        {
                            // Items keep the order of configNames. The matching and saving below
                            // rely on these exact strings.
                            cmbSelectedConfig.Items.Add(cName);
                        }

                        // Si es una pieza de chapa (o tiene varias configuraciones), ofrecer marcar la
                        // configuración de corte, guardada en la propiedad PropConfiguracionCorte.
                        bool isPartDoc = swModel.GetType() == (int)swDocumentTypes_e.swDocPART;
                        // Sheet metal detection runs only for parts. The cut-configuration choice
                        // is offered for sheet metal parts and for parts with more than one
                        // configuration; assemblies and drawings never get it.
                        bool isSheetMetalPart = isPartDoc && IsSheetMetalPart(swModel);
                        bool showCutConfigChoice = isPartDoc && (isSheetMetalPart || configNames.Count > 1);
                        if (isPartDoc)
                        {
                            // The stored cut configuration is logged for every part, even when the
                            // choice is hidden. The feature type description is added only when
                            // sheet metal was not detected.
                            LogDiagnostic($"Propiedades: '{docTitle}' chapa detectada={isSheetMetalPart}, configuraciones={configNames.Count}, " +
                                          $"configuración de corte guardada='{GetStoredCutConfiguration(swModel, configNames)}'" +
                                          (isSheetMetalPart ? "" : $", tipos de función: {DescribeFeatureTypes(swModel, 60)}"));
                        }
                        // The stored value is read only when the choice is shown. Otherwise the
                        // initial selection falls straight to the active configuration.
                        string cutConfigNow = showCutConfigChoice ? GetStoredCutConfiguration(swModel, configNames) : string.Empty;
                        // Selection priority: the stored cut configuration, then the active
                        // configuration, then the first item. Items.Contains compares strings
                        // exactly, including case.
                        if (!string.IsNullOrEmpty(cutConfigNow) && cmbSelectedConfig.Items.Contains(cutConfigNow))
                            cmbSelectedConfig.SelectedItem = cutConfigNow;
                        else if (!string.IsNullOrWhiteSpace(activeConfigName) && cmbSelectedConfig.Items.Contains(activeConfigName))
                            cmbSelectedConfig.SelectedItem = activeConfigName;
                        else if (cmbSelectedConfig.Items.Count > 0)
                            cmbSelectedConfig.SelectedIndex = 0;

                        // The hint fills the third header row only when the cut-configuration
                        // choice applies; otherwise that auto-sized row stays empty.
                        if (showCutConfigChoice)
                        {
                            Label lblCutHint = new Label
                            {
                                Text = "La configuración seleccionada se guardará como configuración de corte (la del DXF de despiece de chapa).",
                                AutoSize = true,
                                MaximumSize = new Size(S(600), 0),
                                Anchor = AnchorStyles.Left,
                                Font = new Font("Segoe UI", 8.25F, FontStyle.Regular),
                                ForeColor = Color.FromArgb(3, 105, 161),
                                Margin = new Padding(S(2), S(6), 0, 0)
                            };
                            pnlHeader.Controls.Add(lblCutHint, 0, 2);
                            pnlHeader.SetColumnSpan(lblCutHint, 2);
                        }

                        // Column layout: Save and Cancel auto-size on the left, the percent column
                        // absorbs the spare width, and "Guardar y Enviar" sits at the right edge.
                        TableLayoutPanel pnlFooter = new TableLayoutPanel
                        {
                            Dock = DockStyle.Bottom,
                            AutoSize = true,
                            AutoSizeMode = AutoSizeMode.GrowAndShrink,
                            ColumnCount = 4,
                            RowCount = 2,
                            BackColor = clrCardBg,
                            Padding = new Padding(S(14), S(10), S(14), S(12))
                        };
                        pnlFooter.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                        pnlFooter.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                        pnlFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                        pnlFooter.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                        pnlFooter.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                        pnlFooter.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                        CheckBox chkAllConfigs = new CheckBox
                        {
                            Text = "Aplicar también a todas las configuraciones del modelo",
                            Checked = false,
                            AutoSize = true,
                            Anchor = AnchorStyles.Left,
                            ForeColor = clrSubLabel,
                            Margin = new Padding(S(2), 0, 0, S(10))
                        };
                        // The checkbox takes row 0 across all four columns, above the buttons.
                        pnlFooter.Controls.Add(chkAllConfigs, 0, 0);
                        pnlFooter.SetColumnSpan(chkAllConfigs, 4);

                        // Shared factory for the three flat buttons. Padding and margins go
                        // through S so the buttons scale with DPI.
                        Func<string, Color, Color, bool, Button> makeBtn = (string text, Color back, Color fore, bool bold) =>
                        {
                            Button b = new Button
                            {
                                Text = text,
                                AutoSize = true,
                                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                Font = new Font("Segoe UI", 9F, bold ? FontStyle.Bold : FontStyle.Regular),
                                BackColor = back,
                                ForeColor = fore,
                                FlatStyle = FlatStyle.Flat,
                                Padding = new Padding(S(14), S(5), S(14), S(5)),
                                Margin = new Padding(0, 0, S(8), 0),
                                UseVisualStyleBackColor = false,
                                Cursor = Cursors.Hand
                            };
                            // Removes the flat-style border so only the background color marks the
                            // button.
                            b.FlatAppearance.BorderSize = 0;
                            return b;
                        };

                        Button btnSave = makeBtn("Guardar", Color.FromArgb(37, 99, 235), Color.White, true);
                        Button btnCancel = makeBtn("Cancelar", Color.FromArgb(226, 232, 240), Color.FromArgb(30, 41, 59), false);
                        Button btnSaveSync = makeBtn("Guardar y Enviar a Odoo", Color.FromArgb(5, 150, 105), Color.White, true);
                        // The rightmost button drops the trailing margin so it lines up with the
                        // footer's right padding.
                        btnSaveSync.Margin = new Padding(0);

                        pnlFooter.Controls.Add(btnSave, 0, 1);
                        pnlFooter.Controls.Add(btnCancel, 1, 1);
                        pnlFooter.Controls.Add(btnSaveSync, 3, 1);

                        // Captured by the Save-and-sync handler and read only after ShowDialog
                        // returns, to decide between starting the sync and showing the summary.
                        bool shouldSyncAfter = false;
                        // Both Save buttons close with OK, so they share the same write path. Only
                        // the shouldSyncAfter flag tells them apart.
                        btnSave.Click += (s, e) =>
                        {
                            propForm.DialogResult = DialogResult.OK;
                            propForm.Close();
                        };

                        btnSaveSync.Click += (s, e) =>
                        {
                            shouldSyncAfter = true;
                            propForm.DialogResult = DialogResult.OK;
                            propForm.Close();
                        };

                        // Cancel closes without writing anything, because the save code runs only
                        // for an OK result.
                        btnCancel.Click += (s, e) =>
                        {
                            propForm.DialogResult = DialogResult.Cancel;
                            propForm.Close();
                        };

                        // Panel de tabla (cards) con scroll vertical - rellena el centro entre header y footer
                        Panel pnlCards = new Panel
                        {
                            Dock = DockStyle.Fill,
                            AutoScroll = true,
                            BackColor = Color.White
                        };

                        // The grid is docked top and auto-sized, so it grows with its rows. The
                        // surrounding AutoScroll panel shows a scrollbar once the grid is taller
                        // than the space left.
                        TableLayoutPanel grid = new TableLayoutPanel
                        {
                            Dock = DockStyle.Top,
                            AutoSize = true,
                            AutoSizeMode = AutoSizeMode.GrowAndShrink,
                            ColumnCount = 2,
                            BackColor = Color.White,
                            Padding = new Padding(S(14), S(8), S(14), S(8))
                        };
                        // The left and right cells each take half the width, whatever their
                        // content.
                        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

                        // Cada celda: [ [Label] arriba | [ComboBox edicion] abajo ]
                        Dictionary<string, ComboBox> comboControls = new Dictionary<string, ComboBox>(StringComparer.OrdinalIgnoreCase);

                        // Turns property names into display text. For example, "Precio_Acero_Inox"
                        // becomes "Precio Acero Inox (€)", "Coste_Pintura" becomes "Coste Pintura
                        // (€)", and "Tratamiento_Termico" becomes "Tratamiento Termico".
                        Func<string, string> getFriendlyLabel = (string pName) =>
                        {
                            if (pName.Equals(PropTipoAprovisionamiento, StringComparison.OrdinalIgnoreCase)) return "Tipo de Aprovisionamiento (BOM)";
                            if (pName.Equals("Precio", StringComparison.OrdinalIgnoreCase)) return "Precio Base (€)";
                            // 7 is the length of both "Precio_" and "Precio ", so Substring(7)
                            // drops exactly that prefix. Likewise, 6 is the length of "Coste_".
                            if (pName.StartsWith("Precio_", StringComparison.OrdinalIgnoreCase)) return "Precio " + pName.Substring(7).Replace('_', ' ').Trim() + " (€)";
                            if (pName.StartsWith("Precio ", StringComparison.OrdinalIgnoreCase)) return "Precio " + pName.Substring(7).Trim() + " (€)";
                            if (pName.StartsWith("Coste_", StringComparison.OrdinalIgnoreCase)) return "Coste " + pName.Substring(6).Replace('_', ' ').Trim() + " (€)";
                            return pName.Replace('_', ' ');
                        };

                        // Builds a combo for one property and records it in comboControls. That
                        // dictionary drives both the value loading and the saving below.
                        Func<string, ComboBox> createTableCombo = (string pName) =>
                        {
                            var cEdit = new ComboBox
                            {
                                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                                DropDownStyle = ComboBoxStyle.DropDown
                            };
                            // The leading empty item lets a value be cleared. It is also what an
                            // empty model value matches when values are loaded.
                            cEdit.Items.Add(string.Empty);

                            // Configured options take precedence. Without them, the supply type
                            // offers Fabricar/Comprar, other non-price properties offer Sí/No, and
                            // price or cost fields are free text.
                            if (optionsMap.TryGetValue(pName, out var customOptions) && customOptions != null && customOptions.Count > 0)
                            {
                                foreach (var ov in customOptions)
                                {
                                    if (!string.IsNullOrWhiteSpace(ov) && !cEdit.Items.Contains(ov.Trim()))
                                        cEdit.Items.Add(ov.Trim());
                                }
                            }
                            else
                            {
                                if (pName.Equals(PropTipoAprovisionamiento, StringComparison.OrdinalIgnoreCase))
                                {
                                    cEdit.Items.Add("Fabricar");
                                    cEdit.Items.Add("Comprar");
                                }
                                else if (!pName.StartsWith("Precio", StringComparison.OrdinalIgnoreCase) && !pName.StartsWith("Coste", StringComparison.OrdinalIgnoreCase))
                                {
                                    cEdit.Items.Add("Sí");
                                    cEdit.Items.Add("No");
                                }
                            }

                            // Indexer assignment replaces any earlier combo with the same name.
                            // Since each property is placed once, there is one combo per property.
                            comboControls[pName] = cEdit;
                            return cEdit;
                        };

                        Func<string, Label> makeLabel = (string pName) =>
                        {
                            var lbl = new Label
                            {
                                Text = getFriendlyLabel(pName),
                                AutoSize = true,
                                Anchor = AnchorStyles.Left | AnchorStyles.Bottom,
                                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                                ForeColor = clrLabel,
                                Margin = new Padding(S(2), S(8), S(8), S(3))
                            };
                            return lbl;
                        };

                        // Each table row uses two grid rows, labels above and combos below. For
                        // example, three table rows fill grid rows 0 to 5, and RowCount becomes 6.
                        int curRow = 0;
                        foreach (var rowItem in tableRows)
                        {
                            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                            // Columna izquierda
                            grid.Controls.Add(makeLabel(rowItem.Left), 0, curRow);
                            var cEdit1 = createTableCombo(rowItem.Left);
                            cEdit1.Margin = new Padding(S(2), 0, S(10), S(4));
                            grid.Controls.Add(cEdit1, 0, curRow + 1);

                            // Columna derecha (si existe)
                            if (!string.IsNullOrWhiteSpace(rowItem.Right))
                            {
                                grid.Controls.Add(makeLabel(rowItem.Right), 1, curRow);
                                var cEdit2 = createTableCombo(rowItem.Right);
                                cEdit2.Margin = new Padding(S(10), 0, S(2), S(4));
                                grid.Controls.Add(cEdit2, 1, curRow + 1);
                            }

                            curRow += 2;
                        }
                        grid.RowCount = curRow;

                        // The grid is placed in the scrolling panel, not directly on the form, so
                        // only the property area scrolls.
                        pnlCards.Controls.Add(grid);

                        // The Fill panel is added before the Top and Bottom panels so the docking
                        // layout places the header and footer first. The card panel then fills
                        // what is left; in the other order, it would be laid out under them.
                        propForm.Controls.Add(pnlCards);
                        propForm.Controls.Add(pnlFooter);
                        propForm.Controls.Add(pnlHeader);

                        // Ajustar tamaño de cliente dinámicamente acorde con el área útil de la pantalla.
                        // El alto se limita al 85 % del área de trabajo; si el contenido es más alto, el
                        // panel de tarjetas muestra scroll vertical (AutoScroll, ver pnlCards).
                        propForm.Load += (s, e) =>
                        {
                            try
                            {
                                int targetW = propForm.ClientSize.Width;
                                int headH = pnlHeader.GetPreferredSize(new Size(targetW, 0)).Height;
                                int footH = pnlFooter.GetPreferredSize(new Size(targetW, 0)).Height;
                                int gridH = grid.GetPreferredSize(new Size(targetW, 0)).Height;
                                // For example, with a header of 90, a grid of 600 and a footer of
                                // 80 at scale 1, desiredH = 90 + 600 + 80 + 4 = 774.
                                int desiredH = headH + gridH + footH + S(4);

                                Screen scr = Screen.FromControl(propForm);
                                // The height is capped at 85% of the screen's working area. With a
                                // working-area height of 1040, maxH = 884, and the card panel
                                // scrolls for anything taller.
                                int maxH = (int)(scr.WorkingArea.Height * 0.85);
                                propForm.ClientSize = new Size(targetW, Math.Min(desiredH, maxH));

                                Rectangle wa = scr.WorkingArea;
                                // The form is re-centered on the working area because changing the
                                // height moves it off center. Math.Max(0, …) keeps the top-left
                                // corner on screen when the form is larger than the area.
                                propForm.Location = new Point(
                                    wa.Left + Math.Max(0, (wa.Width - propForm.Width) / 2),
                                    wa.Top + Math.Max(0, (wa.Height - propForm.Height) / 2));
                            }
                            catch { }
                        };

                        // Función anidada para cargar valores de cada configuración en los controles edit/combo
                        Action<string> loadPropertiesForConfig = (string cfgName) =>
                        {
                            // Fills every combo from the model's value for the given
                            // configuration, replacing whatever the combo showed before.
                            foreach (var kvp in comboControls)
                            {
                                string pName = kvp.Key;
                                string valueFromModel = GetSafeModelProperty(swModel, pName, cfgName);
                                ComboBox cBoxEdit = kvp.Value;

                                // Looks for an item equal to the model value, ignoring case, so
                                // "comprar" selects "Comprar". A model value of "Yes" also selects
                                // "Sí".
                                int matchIdx = -1;
                                for (int idxOpt = 0; idxOpt < cBoxEdit.Items.Count; idxOpt++)
                                {
                                    string itemVal = cBoxEdit.Items[idxOpt]?.ToString()?.Trim() ?? "";
                                    if (string.Equals(itemVal, valueFromModel.Trim(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        matchIdx = idxOpt;
                                        break;
                                    }
                                    else if ((string.Equals(itemVal, "Sí", StringComparison.OrdinalIgnoreCase) && string.Equals(valueFromModel.Trim(), "Yes", StringComparison.OrdinalIgnoreCase)) ||
                                             (string.Equals(itemVal, "No", StringComparison.OrdinalIgnoreCase) && string.Equals(valueFromModel.Trim(), "No", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        matchIdx = idxOpt;
                                        break;
                                    }
                                }

                                // When no item matches, the raw text is shown instead. Values
                                // outside the option list are therefore kept and written back
                                // unchanged on save.
                                if (matchIdx >= 0)
                                {
                                    cBoxEdit.SelectedIndex = matchIdx;
                                }
                                else
                                {
                                    cBoxEdit.Text = valueFromModel.Trim();
                                }
                            }
                        };

                        // Evento para actualizar controles cuando se cambia de configuración
                        cmbSelectedConfig.SelectedIndexChanged += (s, e) =>
                        {
                            // Switching configuration reloads every combo from the model, so edits
                            // typed for the previous configuration are replaced by that
                            // configuration's stored values.
                            string chosenCfg = cmbSelectedConfig.SelectedItem?.ToString() ?? "";
                            loadPropertiesForConfig(chosenCfg);
                        };

                        // Cargar valores de la configuración seleccionada al inicio
                        string initialCfg = cmbSelectedConfig.SelectedItem?.ToString() ?? activeConfigName;
                        // The initial selection was set before the SelectedIndexChanged handler
                        // was attached, so this explicit call is what fills the combos the first
                        // time.
                        loadPropertiesForConfig(initialCfg);

                        // Enter triggers Save (without sync) and Esc triggers Cancel, through the
                        // same click handlers.
                        propForm.AcceptButton = btnSave;
                        propForm.CancelButton = btnCancel;

                        // ShowDialog blocks until one of the buttons closes the form. Only an OK
                        // result writes anything to the model.
                        if (propForm.ShowDialog() == DialogResult.OK)
                        {
                            // The form is closed but not yet disposed (that happens in finally),
                            // so the combo and checkbox can still be read here.
                            string targetCfgName = cmbSelectedConfig.SelectedItem?.ToString() ?? activeConfigName;
                            bool applyToAllConfigs = chkAllConfigs.Checked;
                            int savedCount = 0;

                            // Every property is written, including blank ones, so clearing a combo
                            // stores an empty string instead of leaving the old value.
                            foreach (var kvp in comboControls)
                            {
                                string pName = kvp.Key;
                                string newVal = kvp.Value.Text.Trim();

                                // In this mode the document level and each configuration receive
                                // the value. Per-configuration failures are swallowed, and
                                // savedCount counts properties rather than writes: five properties
                                // over three configurations give 5.
                                if (applyToAllConfigs)
                                {
                                    // Guardar en nivel superior (documento)
                                    if (docCpm != null) SetOrAddPropertyInManager(docCpm, pName, newVal);

                                    // Recorrer y guardar en todas las configuraciones
                                    if (configNames != null && modelExt != null)
                                    {
                                        foreach (string cn in configNames)
                                        {
                                            try
                                            {
                                                CustomPropertyManager cCpm = modelExt.get_CustomPropertyManager(cn);
                                                if (cCpm != null) SetOrAddPropertyInManager(cCpm, pName, newVal);
                                            }
                                            catch { }
                                        }
                                    }
                                    savedCount++;
                                }
                                else
                                {
                                    // A single-configuration write is counted only when the
                                    // manager was obtained. An exception skips the count for that
                                    // property.
                                    if (!string.IsNullOrWhiteSpace(targetCfgName) && modelExt != null)
                                    {
                                        try
                                        {
                                            CustomPropertyManager cCpm = modelExt.get_CustomPropertyManager(targetCfgName);
                                            if (cCpm != null)
                                            {
                                                SetOrAddPropertyInManager(cCpm, pName, newVal);
                                                savedCount++;
                                            }
                                        }
                                        catch { }
                                    }
                                    else if (docCpm != null)
                                    {
                                        SetOrAddPropertyInManager(docCpm, pName, newVal);
                                        savedCount++;
                                    }
                                }
                            }

                            // Guardar la configuración de corte junto a las propiedades CAD del mismo
                            // diálogo, si el documento lleva estructura de chapa o hay más de una
                            // configuración.
                            string cutConfigNote = string.Empty;
                            // The cut configuration goes to the document-level properties. The
                            // boolean returned by SetOrAddPropertyInManager decides whether the
                            // note and the log line are produced; the write is not attempted
                            // unless the earlier conditions hold.
                            if (showCutConfigChoice && docCpm != null && !string.IsNullOrWhiteSpace(targetCfgName) &&
                                SetOrAddPropertyInManager(docCpm, PropConfiguracionCorte, targetCfgName))
                            {
                                cutConfigNote = "\n\nConfiguración de corte (DXF de chapa): " + targetCfgName;
                                LogDiagnostic($"Propiedades: {PropConfiguracionCorte} = '{targetCfgName}' guardada en '{docTitle}'.");
                            }

                            // Marks the document as modified, so SolidWorks treats the property
                            // changes as unsaved. The file itself is not saved here.
                            try { swModel.SetSaveFlag(); } catch { }

                            // The sync goes through the same command handler as the toolbar
                            // command. The summary message is not shown in that case.
                            if (shouldSyncAfter)
                            {
                                OnCommandClick(OdooCommands_e.SyncBom);
                            }
                            else
                            {
                                // The scope text names either all configurations or the one
                                // configuration that was written.
                                string scopeStr = applyToAllConfigs ? "(Todas las configuraciones)" : $"[Config: {targetCfgName}]";
                                Application.ShowMessageBox($"✔ {savedCount} propiedades CAD actualizadas con éxito en '{docTitle}' {scopeStr}.\n\n" +
                                    "Las propiedades están guardadas y listas para la próxima sincronización." + cutConfigNote,
                                    Xarial.XCad.Base.Enums.MessageBoxIcon_e.Info, Xarial.XCad.Base.Enums.MessageBoxButtons_e.Ok);
                            }
                        }
                    }
                    finally
                    {
                        // Frees the form and its controls after the dialog closes, or after a
                        // failure while it was being built.
                        if (propForm != null) propForm.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is shown; the stack trace and exception type are
                    // not reported.
                    Application.ShowMessageBox("Error en la ventana de propiedades CAD:\n" + ex.Message,
                        Xarial.XCad.Base.Enums.MessageBoxIcon_e.Info, Xarial.XCad.Base.Enums.MessageBoxButtons_e.Ok);
                }
            }

    }
}
