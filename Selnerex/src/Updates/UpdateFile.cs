using System.Security.Cryptography;

namespace Selnerex.Updates;

/// <summary>
/// A release's file: where it is, its size, its SHA-256 and its signature.
/// </summary>
public sealed record UpdateFile(string Url, long Size, string Sha256, string Signature);
