using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Whisper.net.LibraryLoader;

namespace Selnerex.Speech.Engines;

/// <summary>
/// What the managed engines need from the native runtimes: the Windows 8.3
/// short-name workaround, eager loading of ONNX Runtime, and locating the
/// whisper native library (including its no-AVX build).
/// </summary>
internal static partial class NativeSupport
{
    [LibraryImport("kernel32.dll", EntryPoint = "GetShortPathNameW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint GetShortPathNameW(string longPath, [Out] char[] shortPath, int bufferLength);

    /// <summary>Set once ONNX Runtime preloading has been attempted.</summary>
    private static int onnxPreloaded;

    /// <summary>
    /// Replaces a non-ASCII Windows path with its 8.3 short form before it
    /// reaches a native backend. Everywhere else, and when no ASCII short form
    /// exists, the path is returned as-is.
    /// </summary>
    public static string ForNative(string path)
    {
        if (!OperatingSystem.IsWindows() || path.All(char.IsAscii))
            return path;
        // GetShortPathNameW returns 0 on failure, or the required size when the buffer is too
        // small. Both fall through to the original path.
        var buffer = new char[1024];
        var length = GetShortPathNameW(path, buffer, buffer.Length);
        if (length is > 0 and < 1024)
        {
            var shortPath = new string(buffer, 0, (int)length);
            // Short names can be absent on a volume, in which case the result may still contain
            // non-ASCII characters.
            if (shortPath.All(char.IsAscii))
                return shortPath;
        }
        return path;
    }

    /// <summary>
    /// On Windows, loads onnxruntime.dll once, eagerly, from the first native
    /// directory that also holds sherpa-onnx's C API. Best-effort: a directory
    /// whose copy cannot be loaded is skipped.
    /// </summary>
    public static void PreloadOnnxRuntime()
    {
        // Exchange lets only the first caller through, even concurrently. The flag is set before
        // trying, so a failed attempt is not retried.
        if (!OperatingSystem.IsWindows() || Interlocked.Exchange(ref onnxPreloaded, 1) == 1)
            return;
        foreach (var directory in NativeDirectories())
        {
            var path = Path.Combine(directory, "onnxruntime.dll");
            // Requiring sherpa-onnx's C API alongside means the loaded onnxruntime.dll is the copy
            // shipped with it.
            if (File.Exists(path) && File.Exists(Path.Combine(directory, "sherpa-onnx-c-api.dll")) &&
                NativeLibrary.TryLoad(path, out _))
                return;
        }
    }

    private static IEnumerable<string> NativeDirectories()
    {
        // The runtime's native search directories, then the app folder and its
        // runtimes/<rid>/native folders.
        if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string search)
            foreach (var directory in search.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                yield return directory;
        var root = AppContext.BaseDirectory;
        yield return root;
        yield return Path.Combine(root, "runtimes", RuntimeInformation.RuntimeIdentifier, "native");
        // Every architecture other than Arm64 is treated as x64 here.
        var bits = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        yield return Path.Combine(root, "runtimes", (OperatingSystem.IsWindows() ? "win-" : "linux-") + bits, "native");
    }

    private static string WhisperPlatform => OperatingSystem.IsWindows() ? "win" :
        OperatingSystem.IsLinux() ? "linux" : "macos";

    /// <summary>
    /// Any architecture not listed maps to "arm".
    /// </summary>
    private static string WhisperArch => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        _ => "arm",
    };

    private static string WhisperFile => WhisperPlatform switch
    {
        "win" => "whisper.dll",
        "linux" => "libwhisper.so",
        _ => "libwhisper.dylib",
    };

    /// <summary>
    /// Points whisper.net at the first native search directory holding the
    /// whisper runtime, unless a library was chosen explicitly or the runtime
    /// already sits beside the app.
    /// </summary>
    public static void LocateWhisperRuntime()
    {
        if (RuntimeOptions.LoadedLibrary.HasValue || !string.IsNullOrEmpty(RuntimeOptions.LibraryPath))
            return; // chosen explicitly — the application's choice stands
        // Holds a relative file path, for example runtimes/linux-x64/libwhisper.so.
        var runtimeDirectory = Path.Combine("runtimes", WhisperPlatform + "-" + WhisperArch, WhisperFile);
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, runtimeDirectory)))
            return;
        if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is not string search)
            return;
        foreach (var root in search.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            if (File.Exists(Path.Combine(root, runtimeDirectory)))
            {
                RuntimeOptions.LibraryPath = Path.Combine(root, WhisperFile);
                return;
            }
    }

    /// <summary>
    /// The directory part of a path, or null when the path is empty or invalid.
    /// </summary>
    private static string? SafeDirectory(string? path)
    {
        // Blank and rejected paths become null, so one bad candidate cannot stop the search.
        if (string.IsNullOrWhiteSpace(path))
            return null;
        try
        {
            return Path.GetDirectoryName(path);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public static IntPtr WhisperLibrary()
    {
        // Searched in this order: the explicitly set library's directory, the app's locations,
        // then the executable's folder. Empty entries and duplicates are dropped.
        var candidates = new[]
        {
            SafeDirectory(RuntimeOptions.LibraryPath),
            AppDomain.CurrentDomain.RelativeSearchPath,
            AppDomain.CurrentDomain.BaseDirectory,
            AppContext.BaseDirectory,
            SafeDirectory(Environment.GetCommandLineArgs().FirstOrDefault()),
        }.Where(root => !string.IsNullOrEmpty(root)).Distinct();
        // The no-AVX build is looked for under runtimes/noavx/<platform>-<arch>.
        var folder = RuntimeOptions.LoadedLibrary == RuntimeLibrary.CpuNoAvx ? Path.Combine("noavx", WhisperPlatform + "-" + WhisperArch) : WhisperPlatform + "-" + WhisperArch;
        foreach (var root in candidates)
        {
            var path = Path.Combine(root!, "runtimes", folder, WhisperFile);
            if (File.Exists(path) && NativeLibrary.TryLoad(path, out var handle))
                return handle;
        }
        // IntPtr.Zero means no candidate existed or loaded.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Finds an instance field whether public or not. Returns null when the type has none by that
    /// name.
    /// </summary>
    public static FieldInfo? Field(Type type, string name) =>
        type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
}
