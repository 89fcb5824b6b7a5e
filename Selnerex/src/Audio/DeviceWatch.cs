namespace Selnerex.Audio;

using System.Windows.Threading;

using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

// Notices that the microphone set changed: a device added, removed, switched
// on or off, or a new default capture device. Changes arrive in bursts, so
// each one only restarts a short quiet-time timer on the UI dispatcher, and
// the app is told once the burst has settled.
public sealed class DeviceWatch : IMMNotificationClient, IDisposable
{
    private readonly Dispatcher ui;
    private readonly Action changed;
    private readonly DispatcherTimer settle;
    private MMDeviceEnumerator? enumerator;
    private volatile bool stopped;

    public DeviceWatch(Dispatcher ui, Action changed)
    {
        this.ui = ui;
        this.changed = changed;
        // The timer runs on the UI dispatcher. Every Poke restarts it, so changed fires 300 ms
        // after the last event of a burst, not once per event.
        settle = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromMilliseconds(300) };
        settle.Tick += (_, _) =>
        {
            // Stopping here makes the timer one-shot. Without it, changed would fire every 300 ms.
            settle.Stop();
            if (!stopped)
            {
                this.changed();
            }
        };
    }

    public bool Start()
    {
        try
        {
            enumerator = new MMDeviceEnumerator();
            var result = enumerator.RegisterEndpointNotificationCallback(this);
            // Registration returns a nonzero HRESULT on failure. That case and a thrown exception
            // both drop the enumerator, which leaves Dispose nothing to unregister.
            if (result == 0)
            {
                return true;
            }

            AppLog.Write($"Audio: device changes not watched (0x{result:X8})");
        }
        catch (Exception exception)
        {
            AppLog.Write($"Audio: device changes not watched ({exception.GetType().Name})");
        }

        enumerator?.Dispose();
        enumerator = null;
        return false;
    }

    // Property changes are ignored; default changes count only for capture.
    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Poke();
    public void OnDeviceAdded(string pwstrDeviceId) => Poke();
    public void OnDeviceRemoved(string deviceId) => Poke();

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
    {
        // Windows may report a default change once per Role, so one switch can poke several times.
        // The settle timer folds these into a single call.
        if (flow == DataFlow.Capture)
        {
            Poke();
        }
    }

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
    }

    // Device callbacks arrive off the UI thread, so the timer is restarted
    // through BeginInvoke. The flag is checked again on the dispatcher:
    // Dispose may run between this read and the post landing.
    private void Poke()
    {
        if (stopped)
        {
            return;
        }

        try
        {
            ui.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (stopped)
                {
                    return;
                }

                settle.Stop();
                settle.Start();
            });
        }
        catch (Exception)
        {
            // Disposed, or a callback after shutdown — either way, nothing to do.
        }
    }

    // Stops before it unregisters: a callback already in flight can still
    // arrive, which is why both Poke and the settle tick re-check the flag.
    public void Dispose()
    {
        // The flag is set first, so callbacks that race with the teardown see it before the
        // callback is unregistered.
        stopped = true;
        settle.Stop();
        if (enumerator == null)
        {
            return;
        }

        try
        {
            enumerator.UnregisterEndpointNotificationCallback(this);
        }
        catch (Exception)
        {
            // Already gone, or never registered.
        }

        // The enumerator is disposed only after unregistering, because the registration was made
        // through it.
        enumerator.Dispose();
        enumerator = null;
    }
}
