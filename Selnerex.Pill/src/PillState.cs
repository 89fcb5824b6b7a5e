/*
 * Models the floating pill's display as a closed set of state records nested in one abstract base.
 * Each nested sealed record carries only the data its state shows and overrides Kind with a fixed
 * tag. IsTransient classifies a state from that tag alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using WpfClipboard = System.Windows.Clipboard;

namespace Selnerex.Pill;

/// <summary>Every visible state of the floating pill. The pill is a single state machine — exactly one of these at a time.</summary>
public abstract record PillState
{
    /// <summary>
    /// The private constructor lets only the records nested here derive from PillState, so the set
    /// of states is fixed to the ones declared inside this record.
    /// </summary>
    private PillState() { }

    /// <summary>That state's kind — its single authoritative tag.</summary>
    public abstract PillStateKind Kind { get; }

    /// <summary>Every transient state the pill auto-dismisses; resting and ongoing states are never transient.</summary>
    public bool IsTransient => Kind is PillStateKind.Inserted
        or PillStateKind.Copied
        or PillStateKind.Learned
        or PillStateKind.Offline
        or PillStateKind.Draft
        or PillStateKind.Silence
        or PillStateKind.Refused
        or PillStateKind.Limit
        or PillStateKind.Cancelled
        or PillStateKind.Undo;

    public sealed record Hidden : PillState
    {
        /// <summary>
        /// Every nested record returns a constant tag, so a state's type and its Kind never
        /// disagree.
        /// </summary>
        public override PillStateKind Kind => PillStateKind.Hidden;
    }

    /// <summary>
    /// Records compare by value, so two Listening states with the same LiveText and Level are
    /// equal, and a real change between states can be detected with ==.
    /// </summary>
    public sealed record Listening(string LiveText, float Level) : PillState
    {
        public override PillStateKind Kind => PillStateKind.Listening;
    }

    public sealed record Polishing : PillState
    {
        public override PillStateKind Kind => PillStateKind.Polishing;
    }

    public sealed record Inserted(string AppName) : PillState
    {
        public override PillStateKind Kind => PillStateKind.Inserted;
    }

    /// <summary>
    /// Left is optional and stays null when a caller omits it, unlike Elapsed and LiveText, which
    /// must be given.
    /// </summary>
    public sealed record HandsFree(double Elapsed, string LiveText, double? Left = null) : PillState
    {
        public override PillStateKind Kind => PillStateKind.HandsFree;
    }

    public sealed record VoiceEdit(int SelectionWords) : PillState
    {
        public override PillStateKind Kind => PillStateKind.VoiceEdit;
    }

    public sealed record Copied : PillState
    {
        public override PillStateKind Kind => PillStateKind.Copied;
    }

    public sealed record Learned(string Word) : PillState
    {
        public override PillStateKind Kind => PillStateKind.Learned;
    }

    public sealed record Offline : PillState
    {
        public override PillStateKind Kind => PillStateKind.Offline;
    }

    public sealed record Draft : PillState
    {
        public override PillStateKind Kind => PillStateKind.Draft;
    }

    public sealed record Silence : PillState
    {
        public override PillStateKind Kind => PillStateKind.Silence;
    }

    public sealed record Refused(RefuseReason Reason) : PillState
    {
        public override PillStateKind Kind => PillStateKind.Refused;
    }

    public sealed record Limit : PillState
    {
        public override PillStateKind Kind => PillStateKind.Limit;
    }

    /// <summary>
    /// Shortcut is the only data this state carries, and Cancelled is transient whatever its value.
    /// </summary>
    public sealed record Cancelled(bool Shortcut) : PillState
    {
        public override PillStateKind Kind => PillStateKind.Cancelled;
    }

    public sealed record Undo(UndoPill Pill) : PillState
    {
        public override PillStateKind Kind => PillStateKind.Undo;
    }
}
