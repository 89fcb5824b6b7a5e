using System.Globalization;

namespace Selnerex.Speech;

/// <summary>
/// How long the local engine sat idle between requests — the engine half of a voice round-trip.
/// </summary>
/// <remarks>
/// <para>Local only, and only for the Mimi engine (Pocket TTS): a Kokoro call runs in a few milliseconds,
/// so the same number would be noise (debugging.md). The queue attaches one to a read's metrics after
/// <i>gating</i> the synthesis and <i>before</i> the engine call — so this time is dead air
/// <i>inside</i> the measured latency, not besides it.</para>
/// </remarks>
/// <param name="FirstAfterLoad">This is the first call since the model was loaded — the warmup call.
/// The only reliable way to tell the two apart: a warmup also happens on every reconnect.</param>
/// <param name="IdleSeconds">Seconds elapsed since the previous call finished, or since the model
/// finished loading when this is the first one. The caller supplies the clock, which keeps this a pure
/// value and its consumers free of <see cref="Environment.TickCount64"/>.</param>
public sealed record LocalCallTiming(bool FirstAfterLoad, double IdleSeconds)
{
    /// <summary>
    /// The idle time as one line for the log; a negative idle time is shown as zero.
    /// </summary>
    public string LogText =>
        $"engine idle {Math.Max(0, IdleSeconds).ToString("0.0", CultureInfo.InvariantCulture)} s"
            + (FirstAfterLoad ? " (first call after load)" : "");
}
