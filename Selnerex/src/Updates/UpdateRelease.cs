namespace Selnerex.Updates;

/// <summary>One flat release row of the Windows appcast: a version, one architecture's
/// package and the MinimumOS shared by every architecture of that row.</summary>
public sealed record UpdateRelease(string Version, long Build, string Arch, string MinimumOS, string NotesEn, string NotesRu, UpdateFile File)
{
    /// <summary>The release artifact's file name.</summary>
    public string FileName => UpdateFeed.FileName(Version, Build, Arch);
}
