/*
 * Immutable value-equal record pairing cleaned and raw text with timestamp, mode and optional
 * seconds.
 */
using System;
using System.Text.Json;

namespace Selnerex.Core.Text
{
    public sealed record StatsItem(DateTimeOffset Date, string BundleID, string Clean, string Raw, DictationMode Mode, double? Seconds);
}
