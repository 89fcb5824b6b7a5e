using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Selnerex.Platform
{

    /// <summary>Microphone access. Windows keeps the decision in its consent store; it cannot be
    /// asked for in code - the user allows it in Settings.</summary>
    public static class MicPermission
    {
        const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

        /// <summary>granted | denied: denied when the machine-wide, per-user or unpackaged-app consent
        /// value says Deny.</summary>
        public static string State()
        {
            try
            {
                // The machine-wide value is read before the per-user one, and a Deny in either
                // wins.
                foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    using var key = root.OpenSubKey(Store);
                    if (key?.GetValue("Value") is string value && value.Equals("Deny", StringComparison.OrdinalIgnoreCase)) return "denied";
                }
                // Apps that are not packaged have their own per-user switch in the NonPackaged
                // subkey.
                using var unpackaged = Registry.CurrentUser.OpenSubKey(Store + @"\NonPackaged");
                if (unpackaged?.GetValue("Value") is string value2 && value2.Equals("Deny", StringComparison.OrdinalIgnoreCase)) return "denied";
            }
            catch (Exception) { }
            // A missing key, a value that is not a string and a failed read all end up here as
            // granted.
            return "granted";
        }

        /// <summary>
        /// Only the microphone is read. Accessibility and speech are always reported as granted.
        /// </summary>
        public static JsonObject Permissions() => new JsonObject
        {
            ["microphone"] = State(),
            ["accessibility"] = "granted",
            ["speech"] = "granted",
        };

        public static void OpenSettings() => Shell("ms-settings:privacy-microphone");

        /// <summary>Hand a URI to the OS, such as the Settings page above.</summary>
        public static void Shell(string uri)
        {
            // Shell execute lets the OS resolve ms-settings: and other URIs. A failure is logged
            // by exception type only.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); } catch (Exception e) { AppLog.Write("System: could not open settings (" + e.GetType().Name + ")"); }
        }
    }
}
