/*
 * Reads the active audio capture endpoints through NAudio's Core Audio enumerator, either as a
 * list of id and friendly-name pairs or as the name of the device WasapiEndpoints.Open returns
 * when passed no id.
 */
using NAudio.CoreAudioApi;
using Selnerex.Audio;
using Selnerex.Bridge;

namespace Selnerex.Platform
{

    /// <summary>The active capture devices Windows reports.</summary>
    public static class Microphones
    {
        public static IReadOnlyList<Microphone> List()
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                // Each device is disposed once its id and name are copied; the spread builds the
                // list before the enumerator is disposed.
                return [.. enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                    .Select(d => { using (d) return new Microphone(d.ID, d.FriendlyName); })];
            }
            catch (Exception e)
            {
                AppLog.Write("Audio: devices unavailable (" + e.GetType().Name + ")");
                // Failures are logged by exception type only and give an empty list.
                return [];
            }
        }

        /// <summary>The name of the device opened when no particular one is chosen.</summary>
        public static string? DefaultName()
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var device = WasapiEndpoints.Open(enumerator, null, out _);
                // Null when nothing opens or a call throws.
                return device?.FriendlyName;
            }
            catch (Exception) { return null; }
        }
    }
}
