/*
 * Builds the exception for cloud command failures, with fixed messages for bad arguments and
 * unknown command names.
 */
namespace Selnerex.Cloud;

public sealed class CloudCommandException : Exception
{
    public CloudCommandException(string message) : base(message) { }

    internal static CloudCommandException BadArguments(string cmd) => new("bad arguments for " + cmd);

    internal static CloudCommandException Unknown(string cmd) => new("unknown command " + cmd);
}
