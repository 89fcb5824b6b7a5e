// Stand-in for the sherpa-onnx .NET binding, which no registry here serves. It holds only what
// TransducerEngine uses: the recognizer config it fills and hands to the native library by
// reference, and the stream wrapper it reads a result from. The engine calls the native
// sherpa-onnx C library itself; without that library (as here) opening a transducer fails before
// a stream exists. The config carries only the fields the engine sets, so it is not the native
// layout: where the native library is installed, the binding package takes this project's place.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

[StructLayout(LayoutKind.Sequential)]
public struct FeatureConfig
{
    public int SampleRate;
    public int FeatureDim;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineTransducerModelConfig
{
    [MarshalAs(UnmanagedType.LPStr)] public string Encoder;
    [MarshalAs(UnmanagedType.LPStr)] public string Decoder;
    [MarshalAs(UnmanagedType.LPStr)] public string Joiner;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineOmnilingualModelConfig
{
    [MarshalAs(UnmanagedType.LPStr)] public string Model;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer;
    public OfflineOmnilingualModelConfig Omnilingual;
    [MarshalAs(UnmanagedType.LPStr)] public string Tokens;
    public int NumThreads;
    public int Debug;
    [MarshalAs(UnmanagedType.LPStr)] public string Provider;
    [MarshalAs(UnmanagedType.LPStr)] public string ModelType;
    [MarshalAs(UnmanagedType.LPStr)] public string ModelingUnit;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig;
    public OfflineModelConfig ModelConfig;
    [MarshalAs(UnmanagedType.LPStr)] public string DecodingMethod;
    public int MaxActivePaths;
    public float HotwordsScore;
}

/// <summary>What one decoded stream said: its text, the tokens it emitted and, where the model
/// gives them, each token's start in seconds.</summary>
public sealed class OfflineRecognizerResult
{
    public OfflineRecognizerResult(string text, string[] tokens, float[]? timestamps)
    {
        Text = text;
        Tokens = tokens;
        Timestamps = timestamps;
    }

    public string Text { get; }
    public string[] Tokens { get; }
    public float[]? Timestamps { get; }
}

/// <summary>A native stream handle the engine created. The stand-in keeps the options and the
/// audio it is given; only the native binding can read a result back, so Result throws.</summary>
public sealed class OfflineStream : IDisposable
{
    private readonly Dictionary<string, string> options = new(StringComparer.Ordinal);
    private float[] samples = [];
    private int sampleRate;

    public OfflineStream(IntPtr handle) => Handle = handle;

    public IntPtr Handle { get; private set; }

    public void SetOption(string key, string value) => options[key] = value;

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        this.sampleRate = sampleRate;
        this.samples = [.. this.samples, .. samples];
    }

    public OfflineRecognizerResult Result =>
        throw new DllNotFoundException($"sherpa-onnx binding not present ({samples.Length} samples at {sampleRate} Hz, {options.Count} option(s) unread)");

    public void Dispose() => Handle = IntPtr.Zero;
}
