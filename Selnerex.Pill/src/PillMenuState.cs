/*
 * Holds immutable menu data: the microphone list with its selection, and flags for which
 * last-dictation actions to show.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Pill;

public sealed record PillMicrophone(string Id, string Name);
public sealed record PillLastDictationMenu(bool Paste = false, bool Copy = false, bool AsSaid = false);
public sealed class PillMicrophoneMenu(IEnumerable<PillMicrophone> devices, string? selectedId)
{
    public static readonly PillMicrophoneMenu Empty = new([], null);
    /// <summary>
    /// ToArray copies the sequence once, so later changes to the source don't appear here.
    /// </summary>
    public IReadOnlyList<PillMicrophone> Devices { get; } = devices.ToArray();
    public string? SelectedId { get; } = selectedId;
}
