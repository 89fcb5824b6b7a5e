using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Selnerex.Pill;

/// <summary>
/// The brand faces, bundled inside the Pill's own assembly as WPF
/// resources.
/// </summary>
/// <remarks>
/// <para>
/// Load order: pack:// (the normal mechanism), then a verified on-disk
/// copy as a second chance in case pack support fails, then the system
/// fallback. Whichever wins is reported in <see cref="Source" />.
/// </para>
/// </remarks>
internal static class PillFonts
{
    /// <summary>Subset file names; must match the <c>Resource</c> items in Selnerex.Pill.csproj.</summary>
    private static readonly string[] Files =
    {
        "sd_urbanist_latin",
        "sd_urbanist_latin_ext",
        "sd_manrope_cyrillic",
        "sd_manrope_cyrillic_ext"
    };

    /// <summary>The family name stamped inside each subset.</summary>
    private static readonly string[] Families = { "Urbanist", "Urbanist", "Manrope", "Manrope" };

    private const string PackBase = "pack://application:,,,/Selnerex.Pill;component/";

    private static readonly object Lock = new();
    private static FontFamily? medium, semibold;

    /// <summary>
    /// What actually loaded: "pack" (resource), "disk" (verified copy),
    /// "system" (Segoe UI fallback). Set in <see cref="Load"/>.
    /// </summary>
    public static string Source { get; private set; } = "";

    /// <summary>The WPF text measurer behind IPillTextMeasurer.</summary>
    public static IPillTextMeasurer Measurer { get; } = new WpfMeasurer();

    private sealed class WpfMeasurer : IPillTextMeasurer
    {
        // Tabular figures are accepted for the interface and ignored here.
        public double Width(string text, double size, int weight, bool tabular = false)
            => PillFonts.Width(text, size, weight);
    }

    /// <summary>
    /// Font family for a weight: the 600 chain from 550 up, the 500 chain
    /// below. Loads the faces on first use.
    /// </summary>
    public static FontFamily Family(int weight)
    {
        lock (Lock)
        {
            if (medium is null || semibold is null) Load();
            return weight >= 550 ? semibold! : medium!;
        }
    }

    public static Typeface Typeface(int weight)
        => new(Family(weight), FontStyles.Normal, FontWeight.FromOpenTypeWeight(weight >= 550 ? 600 : 500),
                FontStretches.Normal);

    public static FormattedText Text(string text, double size, int weight, Brush brush, double pixelsPerDip = 1)
        => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Typeface(weight), size, brush, null, TextFormattingMode.Display, pixelsPerDip);

    /// <summary>
    /// Advance width of a single line, ceiled: widths drive the window size
    /// and a rounded-down measurement is what makes letterforms crash into
    /// the pill's edge.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Measuring means building a FormattedText and that is not free, so the
    /// result is memoised. Past a hard ceiling the cache is simply dropped
    /// and rebuilt, which is slower for a moment but can never grow without
    /// bound.
    /// </para>
    /// <para>
    /// Concurrency: every access to the cache is serialised through
    /// <see cref="Lock"/>; the measurement itself runs outside it.
    /// </para>
    /// </remarks>
    public static double Width(string text, double size, int weight)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var key = (text, size, weight);
        lock (Lock)
        {
            if (Widths.TryGetValue(key, out var cached)) return cached;
        }

        var v = Math.Ceiling(Text(text, size, weight, Brushes.Black).WidthIncludingTrailingWhitespace - 0.001);
        lock (Lock)
        {
            if (Widths.Count > 4000) Widths.Clear();
            Widths[key] = v;
        }
        return v;
    }

    /// <summary>Height and baseline of one line of ordinary text, measured once.</summary>
    public static (double Height, double Baseline) LineMetrics
    {
        get
        {
            lock (Lock)
            {
                if (metrics is { } m) return m;
            }
            var sample = Text("Hg", 13.5, 500, Brushes.Black);
            var result = (sample.Height, sample.Baseline);
            lock (Lock)
            {
                metrics = result;
            }
            return result;
        }
    }

    private static readonly Dictionary<(string, double, int), double> Widths = new();
    private static (double Height, double Baseline)? metrics;

    private static void Load()
    {
        EnsurePackSupport();
        if (TryChains(new Uri(PackBase), "./Fonts/", out var m, out var s))
        {
            medium = m;
            semibold = s;
            Source = "pack";
            return;
        }

        var staged = ExtractToDisk();
        if (staged is not null && TryChains(new Uri(staged), "./", out m, out s))
        {
            medium = m;
            semibold = s;
            Source = "disk";
            return;
        }

        medium = new FontFamily("Segoe UI, Segoe UI Symbol");
        semibold = new FontFamily("Segoe UI, Segoe UI Symbol");
        Source = "system";
    }

    /// <summary>
    /// Touches Application and PackUriHelper so the static initialisers that
    /// register the pack:// scheme run even when the host is not a WPF app.
    /// Failures are swallowed.
    /// </summary>
    private static void EnsurePackSupport()
    {
        try
        {
            _ = Application.Current;
            _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
        }
        catch
        {
            // The on-disk fallback still runs.
        }
    }

    private static bool TryChains(Uri baseUri, string folder,
        out FontFamily? medium, out FontFamily? semibold)
    {
        medium = semibold = null;
        try
        {
            // Resolve before handing out the family so a broken resource
            // degrades to the next source instead of to a fallback that
            // merely looks plausible here.
            if (!Resolves(baseUri, $"{folder}{Files[0]}_500.ttf#{Families[0]}") ||
                !Resolves(baseUri, $"{folder}{Files[2]}_600.ttf#{Families[2]}"))
            {
                return false;
            }
            medium = new FontFamily(baseUri, Chain(folder, 500));
            semibold = new FontFamily(baseUri, Chain(folder, 600));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// "./Fonts/A_500.ttf#Fam, ./Fonts/B_500.ttf#Fam, ..., Segoe UI, Segoe UI Symbol":
    /// every subset in order, then the system faces.
    /// </summary>
    private static string Chain(string folder, int weight)
        => string.Join(", ", Files.Select((f, i) => $"{folder}{f}_{weight}.ttf#{Families[i]}"))
           + ", Segoe UI, Segoe UI Symbol";

    private static bool Resolves(Uri baseUri, string reference)
    {
        var glyphs = new Typeface(new FontFamily(baseUri, reference), FontStyles.Normal,
            FontWeights.Normal, FontStretches.Normal);
        if (!glyphs.TryGetGlyphTypeface(out var glyph)) return false;
        var expected = reference[(reference.IndexOf('#') + 1)..];
        return glyph.FamilyNames.Values.Any(n =>
                   string.Equals(n, expected, StringComparison.OrdinalIgnoreCase)) ||
               glyph.Win32FamilyNames.Values.Any(n =>
                   string.Equals(n, expected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies the bundled faces to a per-user, per-version directory under
    /// local application data, overwriting any entry whose size does not
    /// match, and returns that directory as a URI. Returns null on any
    /// failure.
    /// </summary>
    private static string? ExtractToDisk()
    {
        try
        {
            var asm = typeof(PillFonts).Assembly;
            var version = asm.GetName().Version?.ToString() ?? "0";
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Selnerex", "PillFonts", version);
            Directory.CreateDirectory(dir);

            // The assembly's WPF resources live in its .g.resources stream,
            // keyed by relative path. Walk the entries once and copy the
            // fonts/*.ttf ones under their file name.
            using var ms = asm.GetManifestResourceStream(asm.GetName().Name + ".g.resources");
            if (ms is null) return null;
            using var reader = new System.Resources.ResourceReader(ms);
            foreach (System.Collections.DictionaryEntry entry in reader)
            {
                if (entry.Key is not string key
                    || !key.StartsWith("fonts/", StringComparison.OrdinalIgnoreCase)
                    || !key.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (entry.Value is not Stream src) continue;
                var dest = Path.Combine(dir, Path.GetFileName(key));
                if (File.Exists(dest) && new FileInfo(dest).Length == src.Length) continue;

                var tmp = dest + ".tmp";
                using (var fs = File.Create(tmp)) src.CopyTo(fs);
                File.Move(tmp, dest, overwrite: true);
            }

            return new Uri(dir.EndsWith(Path.DirectorySeparatorChar)
                ? dir : dir + Path.DirectorySeparatorChar).AbsoluteUri;
        }
        catch
        {
            return null;
        }
    }
}
