/*
 * Shows a modal WinForms dialog for editing the license key and backend URL, stored under the
 * current user's registry key. The dialog opens with stored values, or with defaults when the key
 * or values are absent or unreadable. "Validar Licencia" checks the typed values with
 * ValidateLicenseAsync without saving them. "Guardar" writes both values back, passing the key
 * through ProtectApiKey so that the next opening can read it back through UnprotectApiKey.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xarial.XCad;
using Xarial.XCad.Base;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.UI.Commands;
using SolidWorks.Interop.sldworks;

namespace Cad2OdooAddIn
{
    /// <summary>
    /// Add-In de SOLIDWORKS para CAD2Odoo
    /// </summary>
    public partial class OdooSyncAddIn : SwAddInEx
    {
        /// <summary>
        /// Abre un diálogo simple y nativo en WinForms (Windows.Forms) para guardar en el Registro sin dependencias WPF
        /// </summary>
        private void ShowConfigDialog()
        {
            // Any failure while building or showing the dialog ends in the error box at the
            // bottom, so the command never throws back to SOLIDWORKS.
            try
            {
                // These are the values shown when the registry subkey does not exist or cannot be
                // read.
                string currentApiKey = string.Empty;
                string currentBackendUrl = DefaultBackendUrl;

                // A failed registry read leaves the defaults above in place, and the dialog still
                // opens.
                try
                {
                    using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                    {
                        if (regKey != null)
                        {
                            object rawKey = regKey.GetValue(RegKeyApiKey, string.Empty);
                            // A missing or null value becomes an empty string before
                            // UnprotectApiKey, so the key box starts empty instead of failing.
                            currentApiKey = UnprotectApiKey(rawKey?.ToString()?.Trim() ?? string.Empty);
                            // The GetValue default only applies when the value is missing, so a
                            // stored blank string gets through here and is caught by the check
                            // below.
                            currentBackendUrl = regKey.GetValue(RegKeyBackendUrl, DefaultBackendUrl)?.ToString()?.Trim() ?? DefaultBackendUrl;
                        }
                    }
                }
                catch { }

                if (string.IsNullOrWhiteSpace(currentBackendUrl))
                {
                    currentBackendUrl = DefaultBackendUrl;
                }

                // Disposing the form after ShowDialog returns also disposes the controls added to
                // it.
                using (Form configForm = new Form())
                {
                    configForm.Text = "Configuración y Licencia CAD2Odoo";
                    configForm.Width = 460;
                    configForm.Height = 340;
                    configForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                    configForm.StartPosition = FormStartPosition.CenterScreen;
                    configForm.MaximizeBox = false;
                    configForm.MinimizeBox = false;
                    // Keeps the dialog above the SOLIDWORKS main window while it is open.
                    configForm.TopMost = true;

                    Label lblApiKey = new Label();
                    lblApiKey.Text = "Token / API Key del Cliente:";
                    lblApiKey.Left = 20;
                    lblApiKey.Top = 15;
                    lblApiKey.Width = 400;
                    lblApiKey.Height = 20;
                    lblApiKey.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

                    TextBox txtApiKey = new TextBox();
                    txtApiKey.Text = currentApiKey;
                    txtApiKey.Left = 20;
                    txtApiKey.Top = 38;
                    txtApiKey.Width = 400;

                    Label lblBackendUrl = new Label();
                    lblBackendUrl.Text = "URL del Backend (FastAPI):";
                    lblBackendUrl.Left = 20;
                    lblBackendUrl.Top = 75;
                    lblBackendUrl.Width = 400;
                    lblBackendUrl.Height = 20;
                    lblBackendUrl.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

                    TextBox txtBackendUrl = new TextBox();
                    txtBackendUrl.Text = currentBackendUrl;
                    txtBackendUrl.Left = 20;
                    txtBackendUrl.Top = 98;
                    txtBackendUrl.Width = 400;

                    Button btnValidate = new Button();
                    btnValidate.Text = "🔍 Validar Licencia";
                    btnValidate.Left = 20;
                    btnValidate.Top = 135;
                    btnValidate.Width = 150;
                    btnValidate.Height = 32;

                    Label lblStatus = new Label();
                    lblStatus.Text = "Haga clic en 'Validar Licencia' para comprobar el estado de su suscripción.";
                    lblStatus.Left = 20;
                    lblStatus.Top = 175;
                    lblStatus.Width = 400;
                    lblStatus.Height = 55;
                    lblStatus.ForeColor = Color.DimGray;
                    lblStatus.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);

                    // This handler awaits without ConfigureAwait, so it resumes on the WinForms UI
                    // thread, and the label and button updates after the await are made on that
                    // thread.
                    btnValidate.Click += async (sender, e) =>
                    {
                        // Reads the current text boxes, so unsaved edits can be tested, and
                        // nothing is written to the registry here.
                        string testKey = txtApiKey.Text.Trim();
                        string testUrl = txtBackendUrl.Text.Trim();

                        // An empty key stops here without a network call. The URL is passed on as
                        // typed.
                        if (string.IsNullOrWhiteSpace(testKey))
                        {
                            lblStatus.Text = "✖ Ingrese primero un Token o API Key.";
                            lblStatus.ForeColor = Color.Crimson;
                            return;
                        }

                        // The button stays disabled for the whole request so clicks cannot start
                        // overlapping validations. The finally block re-enables it on every
                        // outcome.
                        btnValidate.Enabled = false;
                        lblStatus.Text = "⏳ Conectando con el servidor de licencias...";
                        lblStatus.ForeColor = Color.DarkGoldenrod;

                        try
                        {
                            LicenseValidationResult val = await ValidateLicenseAsync(testUrl, testKey);
                            if (val.Valid)
                            {
                                // The \n splits the result over two lines, which fits inside the
                                // 55-pixel-high status label.
                                lblStatus.Text = $"✔ Licencia ACTIVA: {val.CompanyName}\nPlan: {val.PlanName} | Quedan {val.DaysRemaining} días.";
                                lblStatus.ForeColor = Color.ForestGreen;
                            }
                            else
                            {
                                lblStatus.Text = $"✖ {val.Message}";
                                lblStatus.ForeColor = Color.Crimson;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions are shown in the status label instead of a message box,
                            // so the dialog stays usable.
                            lblStatus.Text = $"✖ Error al validar: {ex.Message}";
                            lblStatus.ForeColor = Color.Crimson;
                        }
                        finally
                        {
                            btnValidate.Enabled = true;
                        }
                    };

                    Button btnOk = new Button();
                    btnOk.Text = "Guardar";
                    // Left 300 plus Width 120 ends at 420, the same right edge as the 400-wide
                    // text boxes that start at 20. Top 245 sits below the status label, which ends
                    // at 175 + 55 = 230.
                    btnOk.Left = 300;
                    btnOk.Top = 245;
                    btnOk.Width = 120;
                    btnOk.Height = 34;
                    
                    // Saving does not depend on a successful validation. Whatever is in the boxes
                    // is written.
                    btnOk.Click += (sender, e) =>
                    {
                        try
                        {
                            // CreateSubKey opens the subkey if it exists and creates it otherwise,
                            // so the first save also works.
                            using (RegistryKey newRegKey = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                            {
                                newRegKey.SetValue(RegKeyApiKey, ProtectApiKey(txtApiKey.Text.Trim()));
                                newRegKey.SetValue(RegKeyBackendUrl, txtBackendUrl.Text.Trim());
                            }
                            MessageBox.Show("Configuración guardada exitosamente en el registro de Windows.", "CAD2Odoo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // The dialog closes only after a successful write. On an error it
                            // stays open with the user's edits for another try.
                            configForm.Close();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error al guardar en el registro: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    };

                    configForm.Controls.Add(lblApiKey);
                    configForm.Controls.Add(txtApiKey);
                    configForm.Controls.Add(lblBackendUrl);
                    configForm.Controls.Add(txtBackendUrl);
                    configForm.Controls.Add(btnValidate);
                    configForm.Controls.Add(lblStatus);
                    configForm.Controls.Add(btnOk);
                    // Pressing Enter anywhere in the dialog runs the save handler.
                    configForm.AcceptButton = btnOk;

                    // Blocks until the dialog closes. The result is not checked, so closing with
                    // the window's X discards any edits.
                    configForm.ShowDialog();
                    // These fonts were created by this method, and they are released once the
                    // dialog has closed.
                    lblApiKey.Font.Dispose();
                    lblBackendUrl.Font.Dispose();
                    lblStatus.Font.Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al abrir ventana de configuración: " + ex.Message, "CAD2Odoo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
