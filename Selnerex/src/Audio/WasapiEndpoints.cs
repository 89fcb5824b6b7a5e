namespace Selnerex.Audio;

using NAudio.CoreAudioApi;

/// <summary>Which capture device was opened, for the log.</summary>
public static class MicChoice
{
    public enum Choice { Chosen, Default, DefaultChosenMissing, None }

    public static string Describe(Choice choice) => choice switch
    {
        Choice.Chosen => "the chosen microphone",
        Choice.Default => "the default microphone",
        Choice.DefaultChosenMissing => "the chosen microphone is not available, the default one instead",
        _ => "no microphone",
    };
}

/// <summary>Opens a capture endpoint by its id, falling back to the default capture device.</summary>
public static class WasapiEndpoints
{
    /// <summary>
    /// A null or empty id asks for the default capture device. A chosen device that is missing or
    /// not active gives the default one. Null when there is no capture device at all.
    /// </summary>
    public static MMDevice? Open(MMDeviceEnumerator enumerator, string? id, out MicChoice.Choice choice)
    {
        if (!string.IsNullOrEmpty(id))
        {
            try
            {
                var device = enumerator.GetDevice(id);
                if (device.State == DeviceState.Active)
                {
                    choice = MicChoice.Choice.Chosen;
                    return device;
                }
                device.Dispose();
            }
            catch (Exception) { }
        }
        try
        {
            var fallback = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            choice = string.IsNullOrEmpty(id) ? MicChoice.Choice.Default : MicChoice.Choice.DefaultChosenMissing;
            return fallback;
        }
        catch (Exception)
        {
            // Windows reports no default endpoint when no capture device is present.
            choice = MicChoice.Choice.None;
            return null;
        }
    }
}
