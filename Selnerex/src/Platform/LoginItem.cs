using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Selnerex.Platform
{

    /// <summary>Open at login, through the per-user Run key; the app then starts in the background.</summary>
    public static class LoginItem
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string StartupApproved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        const string Name = "Selnerex";

        /// <summary>
        /// The path is quoted so that spaces in it survive, giving "&lt;exe&gt;" --background.
        /// </summary>
        static string Command(string exe) => "\"" + exe + "\" --background";

        public static JsonObject Current()
        {
            var on = false;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(Run);
                // Counts as on only when the Run value is a string and Startup apps has not
                // switched it off.
                on = key?.GetValue(Name) is string && !OffInStartupApps();
            }
            catch (Exception) { }
            // Off is reported as notRegistered, even when the Run value exists and is only
            // disabled in Startup apps.
            return new JsonObject { ["on"] = on, ["status"] = on ? "enabled" : "notRegistered" };
        }

        /// <summary>Windows parks startup switches (Task Manager -> Startup apps, Settings -> Apps ->
        /// Startup) in StartupApproved: an even first byte is allowed, odd disabled.</summary>
        static bool OffInStartupApps()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(StartupApproved);
                // A missing value, a value that is not binary, or an empty one counts as allowed.
                return key?.GetValue(Name) is byte[] value && value.Length > 0 && (value[0] & 1) == 1;
            }
            catch (Exception) { return false; }
        }

        public static JsonObject Set(bool on)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(Run)!;
                // Deleting with throwOnMissingValue false makes switching off an absent item a
                // no-op.
                if (on) key.SetValue(Name, Command(Environment.ProcessPath!));
                else key.DeleteValue(Name, false);
                AppLog.Write("Login item: " + (on ? "on" : "off"));
            }
            catch (Exception e) { AppLog.Write("Login item: failed (" + e.GetType().Name + ")"); }
            // A parked entry would keep the new Run value disabled, so it is cleared as well.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(StartupApproved, true);
                key?.DeleteValue(Name, false);
            }
            catch (Exception) { }
            // The state is read back, so a failed write reports what the registry really holds.
            return Current();
        }

        /// <summary>Turns the login item on as the default, unless it is switched off in Windows'
        /// Startup apps. Returns false when the registry write fails.</summary>
        public static bool ApplyDefault()
        {
            try
            {
                // Unlike Set, this leaves StartupApproved alone so the user's off switch is kept.
                // Skipping counts as success.
                if (OffInStartupApps())
                {
                    AppLog.Write("Login item: off (default not applied: off in Windows' Startup apps)");
                    return true;
                }
                using var key = Registry.CurrentUser.CreateSubKey(Run)!;
                key.SetValue(Name, Command(Environment.ProcessPath!));
                AppLog.Write("Login item: on (default)");
                return true;
            }
            catch (Exception e)
            {
                AppLog.Write("Login item: default failed (" + e.GetType().Name + ")");
                return false;
            }
        }

        /// <summary>Points an existing login item at another executable.</summary>
        public static void PointAt(string exe)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(Run, true);
                // Only an existing value is rewritten, so this never turns the login item on.
                if (key?.GetValue(Name) is string) key.SetValue(Name, Command(exe));
            }
            catch (Exception e) { AppLog.Write("Login item: not repointed (" + e.GetType().Name + ")"); }
        }

        /// <summary>Points an existing login item at the running executable when it names another one.</summary>
        public static void Refresh()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(Run, true);
                if (key?.GetValue(Name) is string current)
                {
                    // Windows paths compare without case, so only a different path rewrites the value.
                    if (!current.Contains(Environment.ProcessPath ?? "?", StringComparison.OrdinalIgnoreCase))
                        key.SetValue(Name, Command(Environment.ProcessPath!));
                }
            }
            catch (Exception) { }
        }
    }
}
