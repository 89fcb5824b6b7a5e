using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

// The rest of CloudSession: how a session is opened, and how it is dropped.
internal sealed partial class CloudSession
{
    /// <summary>
    /// With a refresh token, trades it for a session (null when the service refused it). With
    /// none, opens a new anonymous account, answered as the refresh grant answers.
    /// </summary>
    internal async Task<AuthSession?> AuthenticateAsync(string? refresh, CancellationToken ct)
    {
        if (refresh is not null) return await RefreshDetachedAsync(refresh, ct).ConfigureAwait(false);
        var (status, body) = await AuthCallAsync(HttpMethod.Post, "/auth/v1/signup", new JsonObject(), bearer: null, ct)
            .ConfigureAwait(false);
        if (status == 422) throw new BackendException(BackendFailure.SignupDisabled, "signup 422");
        if (status == 429) throw new BackendException(BackendFailure.Busy, "signup 429");
        if (status != 200) throw new BackendException(BackendFailure.Service, $"signup {status}");
        return SessionFrom(body);
    }

    /// <summary>
    /// The end of sign-out and delete: the live token, the stored refresh token and the
    /// session's owner are forgotten, so the next token starts a new anonymous account.
    /// </summary>
    internal async Task DropAsync()
    {
        using var timeout = new CancellationTokenSource(AuthTimeout, Clock);
        try
        {
            // Under the lease, so a renewal running now cannot save its token after the clear.
            using (await store.AcquireAsync(timeout.Token).ConfigureAwait(false))
            {
                lock (sessionLock)
                {
                    accessToken = null;
                    // A remembered rotation would bring the dropped token back on the next renewal.
                    unsavedRotation = null;
                }
                store.Clear();
                secrets?.Remove(OwnerSecret);
            }
        }
        catch (OperationCanceledException)
        { throw new BackendException(BackendFailure.Timeout, "session lease"); }
        catch (Exception error) when (error is CryptographicException or UnauthorizedAccessException or IOException)
        { throw new BackendException(BackendFailure.Storage, ""); }
        Log("auth: the session was dropped");
    }
}
