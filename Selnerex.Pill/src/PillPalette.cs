/*
 * Defines the pill's colours and shadows. It provides an RGBA record that scales opacity and
 * blends linearly, and a shadow record. A static palette of named values includes two lookups that
 * map a tone to a disc fill and a glyph colour.
 */
using System;

namespace Selnerex.Pill;

/// <summary>An sRGB colour with non-premultiplied alpha.</summary>
public readonly record struct PillRgba(byte R, byte G, byte B, double A = 1)
{
    /// <summary>
    /// Scales the existing alpha rather than replacing it: Edge at 0.06 with opacity 0.5 gives
    /// 0.03.
    /// </summary>
    public PillRgba WithOpacity(double opacity) => this with { A = A * opacity };

    /// <summary>
    /// Clamps t to 0..1, rounds each colour channel to a byte and interpolates alpha without
    /// rounding; mixing red 0 with 255 at t 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    public static PillRgba Mix(PillRgba a, PillRgba b, double t)
    {
        // Subtracting the bytes yields an int, so a falling channel (y below x) works with a
        // negative step.
        byte Lerp(byte x, byte y, double c) => (byte)Math.Round(x + ((y - x) * c));
        t = Math.Clamp(t, 0, 1);
        return new(Lerp(a.R, b.R, t), Lerp(a.G, b.G, t), Lerp(a.B, b.B, t), a.A + ((b.A - a.A) * t));
    }
}

/// <summary>
/// The pill's shadow: a vertical offset and a blur, plus a single alpha
/// applied to the ink.
/// </summary>
public readonly record struct PillShadow(double Y, double Blur, double Opacity);

/// <summary>
/// What the pill's ink says. Nothing here names a UI toolkit.
/// </summary>
public static class PillPalette
{
    public static readonly PillRgba Background = new(0x20, 0x1f, 0x2b, 1.0);
    public static readonly PillRgba Foreground = new(0xf3, 0xf2, 0xfa, 1.0);
    public static readonly PillRgba Accent = new(0xab, 0xa0, 0xff, 1.0);
    public static readonly PillRgba Muted = new(0xa6, 0xa3, 0xbf, 1.0);
    public static readonly PillRgba Edge = new(0xff, 0xff, 0xff, 0.06);
    public static readonly PillRgba Danger = new(0xff, 0x6b, 0x5e, 1.0);
    public static readonly PillRgba DangerTint = new(0xff, 0x6b, 0x5e, 0.16);
    public static readonly PillRgba Warn = new(0xff, 0xc2, 0x4b, 1.0);
    public static readonly PillRgba WarnTint = new(0xff, 0xc2, 0x4b, 0.16);
    public static readonly PillRgba AccentTint = new(0xab, 0xa0, 0xff, 0.16);
    public static readonly PillRgba NeutralDisc = new(0x2b, 0x2a, 0x39, 1.0);
    /// <summary>
    /// Takes the same value as Background.
    /// </summary>
    public static readonly PillRgba OnAccent = Background;
    public static readonly PillRgba Hint = new(0xde, 0xdc, 0xec, 1.0);
    public static readonly PillRgba GhostLine = new(0x0e, 0x0e, 0x14, 0.42);
    public static readonly PillRgba GhostFill = new(0xf3, 0xf2, 0xfa, 0.18);
    public static readonly PillRgba GhostHotLine = new(0x6a, 0x57, 0xf0, 1.0);
    public static readonly PillRgba GhostHotFill = new(0x6a, 0x57, 0xf0, 0.26);

    public static readonly PillRgba White = new(255, 255, 255, 1.0);

    public static readonly PillRgba MicDisc = new(255, 255, 255, 0.08);

    /// <summary>A fixed violet, not the theme accent.</summary>
    public static readonly PillRgba MicHot = new(0x6a, 0x57, 0xf0, 1.0);

    public static readonly PillRgba MenuHighlight = new(0x6a, 0x57, 0xf0, 1.0);

    public static readonly PillRgba MenuDisabled = new(0xa6, 0xa3, 0xbf, 0.55);

    public static readonly PillRgba MenuSeparator = new(0xff, 0xff, 0xff, 0.08);

    public static readonly PillShadow RestShadow = new(2, 8, 0.35);

    public static readonly PillShadow LiftShadow = new(18, 48, 0.55);
    public static readonly PillShadow BubbleShadow = new(8, 24, 0.35);
    public static readonly PillShadow MenuShadow = new(18, 48, 0.55);

    /// <summary>
    /// Accent and Warn get their 0.16-alpha tints; every other tone gets the opaque neutral disc.
    /// </summary>
    public static PillRgba Disc(PillTone tone) => tone switch
    {
        PillTone.Accent => AccentTint,
        PillTone.Warn => WarnTint,
        _ => NeutralDisc,
    };

    /// <summary>
    /// Any tone other than Accent or Warn draws in Foreground.
    /// </summary>
    public static PillRgba Glyph(PillTone tone) => tone switch
    {
        PillTone.Accent => Accent,
        PillTone.Warn => Warn,
        _ => Foreground,
    };
}
