/*
 * Adapts SolidWorks handles and pictures to WinForms. WindowWrapper presents a raw window handle
 * as an IWin32Window owner for dialogs. AxHostConverter turns a COM picture object into a
 * System.Drawing Image.
 */
using System;
using System.Security.Cryptography;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Xarial.XCad;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.SolidWorks;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Net.Http;
using Newtonsoft.Json;

namespace Cad2OdooAddIn
{
    internal class WindowWrapper : IWin32Window
    {
        public IntPtr Handle { get; }
        public WindowWrapper(IntPtr handle) { Handle = handle; }
    }

    internal class AxHostConverter : AxHost
    {
        /// <summary>
        /// Nothing creates an instance; subclassing AxHost is what reaches its protected static
        /// GetPictureFromIPicture.
        /// </summary>
        private AxHostConverter() : base(string.Empty) { }
        public static Image? PictureDispToImage(object pictureDisp)
        {
            if (pictureDisp == null) return null;
            try
            {
                return AxHost.GetPictureFromIPicture(pictureDisp);
            }
            catch
            {
                // Any conversion failure returns null, the same as a null input, so callers only
                // need a null check.
                return null;
            }
        }
    }
}
