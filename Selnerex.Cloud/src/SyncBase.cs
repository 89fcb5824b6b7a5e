/*
 * Immutable positional record pairing an optional 64-bit number with a string.
 */
namespace Selnerex.Cloud;

internal sealed record SyncBase(long? V, string H);
