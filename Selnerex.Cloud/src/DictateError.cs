using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

// Why a dictation could not be cleaned.
public enum DictateError
{
    NotConfigured,

    Offline,

    Timeout,

    Limit,

    Rejected,

    EditFailed,

    Server,
}
