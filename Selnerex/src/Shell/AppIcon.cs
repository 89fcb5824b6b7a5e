/*
 * Takes the running executable's associated icon, or the generic system application icon, and
 * returns it as a WPF image for windows or as a WinForms icon for the tray.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace Selnerex.Shell
{

    /// <summary>The app's icon, taken from the running executable: for the windows and for the
    /// notification area.</summary>
    public static class AppIcon
    {
        static ImageSource? cached;

        public static ImageSource ImageSource()
        {
            // The WPF image is built once and reused, while the tray icon is extracted again on
            // every call.
            if (cached != null) return cached;
            using var icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? Drawing.SystemIcons.Application;
            // The bitmap source is built from the icon's handle before the icon is disposed.
            cached = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            return cached;
        }

        /// <summary>
        /// The fallback is cloned, so the caller can dispose the returned icon without disposing
        /// the shared system one.
        /// </summary>
        public static Drawing.Icon TrayIcon() =>
            Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? (Drawing.Icon)Drawing.SystemIcons.Application.Clone();
    }
}
