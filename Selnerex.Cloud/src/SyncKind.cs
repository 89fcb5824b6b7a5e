/*
 * Names the five categories of data that sync handles.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

internal enum SyncKind
{
    Word,
    Alias,
    Replacement,
    Snippet,
    Instruction,
}
