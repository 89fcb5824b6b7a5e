using Microsoft.Win32;

namespace Selnerex.Platform
{

    /// <summary>The selnerex:// scheme handler: links start the app with the URL as its argument.</summary>
    public static class DeepLinks
    {
        public const string Scheme = "selnerex";

        /// <summary>Registered under HKCU\Software\Classes, per user; exe defaults to the running
        /// executable.</summary>
        public static void Register(string? exe = null)
        {
            // A null exe means the running executable.
            exe ??= Environment.ProcessPath;
            try
            {
                using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme)!;
                root.SetValue("", "URL:Selnerex");
                // An empty "URL Protocol" value is what marks this key as a URL scheme handler.
                root.SetValue("URL Protocol", "");
                using var icon = root.CreateSubKey("DefaultIcon")!;
                // ",0" selects the first icon resource in the executable.
                icon.SetValue("", "\"" + exe + "\",0");
                using var command = root.CreateSubKey(@"shell\open\command")!;
                // %1 receives the whole link. The quotes keep it as a single argument even when it
                // has spaces.
                command.SetValue("", "\"" + exe + "\" \"%1\"");
            }
            catch (Exception e)
            {
                AppLog.Write("Links: could not register (" + e.GetType().Name + ")");
            }
        }
    }
}
