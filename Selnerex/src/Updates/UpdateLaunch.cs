using System.Diagnostics;
using System.Globalization;

namespace Selnerex.Updates;

/// <summary>
/// The arguments a relaunch carries: <c>--updated V</c> (the version that applied the update),
/// <c>--after N</c> (the process the new one waits for) and, from the installer,
/// <c>--installed-from P</c>. None of them is a user's argument.
/// </summary>
public static class UpdateLaunch
{
    public const string Updated = "--updated";
    public const string After = "--after";

    /// <summary>The arguments the updated copy is started with.</summary>
    public static string[] Relaunch(string version, int pid) =>
        [Updated, version, After, pid.ToString(CultureInfo.InvariantCulture)];

    /// <summary>The process id after <c>--after</c>; null when absent or not plain positive digits.</summary>
    public static int? AfterPid(string[] args) =>
        int.TryParse(Value(args, After), NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0 ? pid : null;

    /// <summary>The version after <c>--updated</c>, or null.</summary>
    public static string? UpdatedFrom(string[] args) => Value(args, Updated);

    /// <summary>
    /// Waits at most <paramref name="wait"/> for the process to end; a process that is already
    /// gone returns at once.
    /// </summary>
    public static void WaitForExit(int pid, TimeSpan wait)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit(wait);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// The arguments less the relaunch flags and their values. A flag whose next argument is
    /// another flag has no value, and the flag alone is dropped.
    /// </summary>
    public static string[] Visible(string[] args)
    {
        var visible = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] is Updated or After or Selnerex.Install.InstallRules.InstalledFrom)
            {
                if (Value(args, i) is not null) i++;
                continue;
            }
            visible.Add(args[i]);
        }
        return visible.ToArray();
    }

    static string? Value(string[] args, string flag) => Value(args, Array.IndexOf(args, flag));

    static string? Value(string[] args, int at) =>
        at < 0 || at + 1 >= args.Length || args[at + 1].StartsWith("--", StringComparison.Ordinal) ? null : args[at + 1];
}
