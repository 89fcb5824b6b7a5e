namespace Selnerex.Updates;

/// <summary>How a downloaded update goes in: swapped in place, or the folder is opened for the user.</summary>
public enum InstallWay
{
    Swap,
    OpenFolder,
}
