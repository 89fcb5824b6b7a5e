/*
 * Keeps the operating system's network-availability report as a lock-guarded flag. Start
 * subscribes to change events once and seeds the current state; Update logs only when the flag
 * flips. Dispose unsubscribes and drops the logger.
 */
using System.Net.NetworkInformation;

namespace Selnerex.Cloud;

/// <summary>The published availability signal: a HINT, never a gate.</summary>
public sealed class Connectivity : IDisposable
{
    private readonly object gate = new();
    private bool started;
    /// <summary>
    /// Starts true, so IsOnline reads online until Start seeds the real state.
    /// </summary>
    private bool available = true;
    private Action<string>? log;

    internal Connectivity(Action<string>? log = null)
    {
        this.log = log;
    }

    public bool IsOnline
    {
        get
        {
            lock (gate) return available;
        }
    }

    /// <summary>Subscribes to network changes once and seeds the current state.</summary>
    internal void Start()
    {
        lock (gate)
        {
            // The check and set share the lock, so concurrent Start calls subscribe only once.
            if (started) return;
            started = true;
        }
        NetworkChange.NetworkAvailabilityChanged += OnChanged;
        Update(NetworkInterface.GetIsNetworkAvailable());
    }

    private void OnChanged(object? sender, NetworkAvailabilityEventArgs e) => Update(e.IsAvailable);

    internal void Update(bool isAvailable)
    {
        bool changed;
        lock (gate)
        {
            // Repeated reports, such as true then true, change nothing and log nothing.
            changed = available != isAvailable;
            available = isAvailable;
        }
        if (changed) log?.Invoke($"Cloud: network: {(isAvailable ? "path available" : "no path")}");
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Dispose before Start, or a second Dispose, does nothing.
            if (!started) return;
            started = false;
            log = null;
        }
        NetworkChange.NetworkAvailabilityChanged -= OnChanged;
    }
}
