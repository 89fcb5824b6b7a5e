namespace Selnerex.Cloud;

internal interface ISessionStore
{
    // Holds this store's lock until disposed.
    Task<IDisposable> AcquireAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Read, Save and Clear are meant to run while holding the lock from AcquireAsync.
    /// </summary>
    string? Read();

    void Save(string refreshToken);

    void Clear();
}
