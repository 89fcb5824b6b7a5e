namespace Selnerex.Core.Text;

internal sealed partial class FlowText
{
    // A hand-written repeat of the record struct SentenceFlags in FlowText.Records.cs, whose generated
    // members already do this; only that copy is built.
#if SENTENCE_FLAGS_BY_HAND
    internal readonly partial record struct SentenceFlags : IEquatable<FlowText.SentenceFlags>
    {
        /// <summary>
        /// Equality compares the four stored fields and nothing else, so any field added later must
        /// also be added here.
        /// </summary>
        public bool Equals(SentenceFlags other) =>
            Lo == other.Lo && Hi == other.Hi && Quote == other.Quote && Question == other.Question;

        /// <summary>
        /// The out order is Lo, Hi, Quote, Question, and positional patterns and tuple
        /// deconstruction depend on it.
        /// </summary>
        public void Deconstruct(out int Lo, out int Hi, out bool Quote, out bool Question)
        {
            Lo = this.Lo;
            Hi = this.Hi;
            Quote = this.Quote;
            Question = this.Question;
        }
    }
#endif

    /// <summary>
    /// Keep is optional and stays null when the caller leaves it out.
    /// </summary>
    private readonly record struct Replaced(int Count, bool Values, int? Keep = default(int?));

    internal enum ActionKind
    {
        Mark,

        Newline,

        Open,

        Close,

        Backtrack
    }

    private enum Tail
    {
        Drop,

        Keep
    }

    internal enum CorrectedValue
    {
        Number,

        Percent,

        Money,

        Clock,

        DayPart,

        Day,

        RelativeDay,

        Month,

        Name
    }

    private enum Diff
    {
        Same,

        Value,

        Word,

        Mismatch
    }

    internal enum FillerKind
    {
        Hesitation,

        StartOrBetween,

        Anywhere,

        StartOnly,

        StartOrEnd,

        BetweenOnly
    }

    internal enum Gender
    {
        Feminine,

        Masculine,

        Neuter,

        None
    }

    internal enum SignalKind
    {
        Strong,

        Weak,

        Joiner
    }

    internal enum ValueKind
    {
        Number,

        Day,

        Name
    }
}
