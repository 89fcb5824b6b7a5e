/*
 * Abstracts named secret storage: get, set and remove by name.
 */
namespace Selnerex.Cloud;

internal interface ISecretStore
{
    string? Get(string name);

    void Set(string name, string value);

    void Remove(string name);
}
