/*
 * Declares the contracts and shared values of a floating on-screen pill. IPillPresenter is the
 * public surface the rest of the program drives: it shows states, moves the pill between spots,
 * and hands clicks, menu picks and drags back through settable callbacks. IPillWindowDriver is the
 * internal host-window abstraction that PillWindow implements, covering thread access, screens,
 * pointer, mouse routing, timers, menus and accessibility announcements. IPillTextMeasurer sizes
 * text. The metric classes and enums give layout constants and the vocabulary of states, refusals,
 * placements and tones.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Selnerex.Pill;

/// <summary>
/// Callbacks are settable delegate properties, so assigning one replaces the previous handler; each
/// has at most one receiver at a time.
/// </summary>
public interface IPillPresenter
{
    string? MicrophoneName { get; set; }
    Action? OnStop { get; set; }
    void Show(PillState state, PillRect? screenArea = null);
    void Hide();
    bool ShowsIdleBar { get; set; }
    PillSpot Spot { get; }
    void SetSpot(PillSpot spot, bool animated);
    PillMicrophoneMenu MicrophoneMenu { get; set; }
    string HoldKeyLabel { get; set; }
    string Language { get; set; }
    Action? OnClick { get; set; }
    Action<PillMenuAction>? OnMenu { get; set; }
    Func<PillLastDictationMenu>? LastDictationMenu { get; set; }
    void SetHolding(bool held);
    bool IsDragEnabled { get; set; }
    bool IsDragging { get; }
    Action<bool>? OnDragChanged { get; set; }
    Action<PillSpot>? OnSpotChanged { get; set; }
    void CancelDrag();
}

public interface IPillTextMeasurer
{
    /// <summary>
    /// Weight is numeric, in the form the metric classes supply (500 for bubble text, 600 for key
    /// caps).
    /// </summary>
    double Width(string text, double size, int weight, bool tabular = false);
}

/// <summary>
/// Mouse events are routed through Mouse, whose bool result tells the window whether the event was
/// claimed; PillWindow captures the mouse only when a Down returns true.
/// </summary>
internal interface IPillWindowDriver
{
    bool CheckAccess();
    void Post(Action work);
    IReadOnlyList<PillScreen> Screens { get; }
    PillPoint Pointer { get; }
    bool ReduceMotion { get; }
    bool LeftButtonDown { get; }
    bool IsVisible { get; }
    Action? ScreensChanged { get; set; }
    Func<PillMouseEvent, bool>? Mouse { get; set; }
    PillScene Scene { get; }
    /// <summary>
    /// PillWindow runs update and renders before converting frame to the screen's physical pixels.
    /// </summary>
    void SetFrame(PillRect frame, PillScreen screen, Action update);
    void OrderFront();
    void OrderOut();
    void SetIgnoresMouse(bool ignores);
    void Announce(string text, bool highPriority);
    /// <summary>
    /// Delay is in seconds.
    /// </summary>
    void After(double delay, Action work);
    void PopUpMenu(IReadOnlyList<PillMenuItem> items, PillPoint at, Action<PillMenuAction> pick);
    bool IsMenuOpen { get; }
    void CloseMenu();
    IPillTextMeasurer Measurer { get; }
}

/// <summary>
/// Layout constants are consts, so their values are compiled into every call site.
/// </summary>
public static class PillBubbleMetrics
{
    public const double Height = 36;
    public const double Padding = 14;
    public const double Gap = 6;
    public const double GapToPill = 8;
    public const double Slide = 6;
    public const double TextSize = 13.5;
    public const int TextWeight = 500;
    public const double KeySize = 12;
    public const int KeyWeight = 600;
    public const double KeyPadding = 6;
    public const double KeyHeight = 18;
    public const double KeyRadius = 5;
}

public static class PillMicMetrics
{
    public const double MicSize = 32;
    public const double GlyphSize = 16;
    public const double GlyphLine = 1.75;
}

public enum PillBubblePlacement { Above, Below, Right, Left }

/// <summary>
/// None comes first, so default(PillStageKind) is None.
/// </summary>
public enum PillStageKind { None, Bar, Hover, Drop, Pill, Collapsing }

/// <summary>
/// Hidden comes first, so default(PillStateKind) is Hidden.
/// </summary>
public enum PillStateKind
{
    Hidden,
    Listening,
    Polishing,
    Inserted,
    HandsFree,
    VoiceEdit,
    Copied,
    Learned,
    Offline,
    Draft,
    Silence,
    Refused,
    Limit,
    Cancelled,
    Undo,
}

public enum RefuseReason
{
    SecureField,
    ElementChanged,
    NoAccessibility,
    EditFailed,
    Empty,
    NoSpeechRecognition,
    NoSelection,
    TooBrief,
}

public enum UndoRefusal
{
    Nothing,
    Expired,
    Same,
    Moved,
    Unreadable,
    NoAccessibility,
}

public enum PillRow { Top, Middle, Bottom }

public enum PillColumn { Left, Center, Right }

/// <summary>
/// The eight spots are the PillRow by PillColumn grid without the middle-centre cell.
/// </summary>
public enum PillSpot
{
    TopLeft, TopCenter, TopRight, MiddleLeft, MiddleRight, BottomLeft, BottomCenter, BottomRight,
}

public enum PillTone { Neutral, Accent, Warn }

public enum PillFade { FadeIn, FadeOut }

public enum PillLang { En, Ru }

/// <summary>The symbols the pill uses.</summary>
public enum PillSymbol
{
    Checkmark,
    Pencil,
    Clipboard,
    Sparkles,
    WifiSlash,
    Laptop,
    MicSlash,
    Lock,
    Exclamation,
    Hourglass,
    UturnBackward,
    DeleteBackward,
    QuoteBubble,
    Waveform,
    Prohibited,
}
