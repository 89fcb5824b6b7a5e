/*
 * Reports dark only when the user's AppsUseLightTheme registry value is the integer 0; a missing
 * key, other value or error means light.
 */
using System;
using Microsoft.Win32;

namespace Selnerex.Shell;

public static class SystemTheme
{
    public static bool IsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            return value is int light && light == 0;
        }
        catch (Exception) { return false; }
    }

    public static bool Animations => System.Windows.SystemParameters.ClientAreaAnimation;
}
