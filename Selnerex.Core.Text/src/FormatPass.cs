namespace Selnerex.Core.Text;

// Each transform switched on its own, so proving it helps is an A/B instead of an opinion.
public sealed record FormatSwitches
{
    /// <summary>
    /// Every transform is on unless switched off.
    /// </summary>
    public bool Backtrack { get; init; } = true;
    public bool Lists { get; init; } = true;
    public bool Fillers { get; init; } = true;
    public bool PunctDigits { get; init; } = true;
    public bool PolishOrder { get; init; } = true;
    public bool Itn { get; init; } = true;

    /// <summary>
    /// Equal by value to FromEnvironment of an empty environment.
    /// </summary>
    public static readonly FormatSwitches Defaults = new();

    /// <summary>
    /// Each switch reads its own variable, and unset means on. The names must stay the same as in
    /// LogLine.
    /// </summary>
    public static FormatSwitches FromEnvironment(IReadOnlyDictionary<string, string> environment) => new()
    {
        Backtrack = Flag(environment, "SDR_FMT_BACKTRACK", true),
        Lists = Flag(environment, "SDR_FMT_LISTS", true),
        Fillers = Flag(environment, "SDR_FMT_FILLERS", true),
        PunctDigits = Flag(environment, "SDR_PUNCT_DIGITS", true),
        PolishOrder = Flag(environment, "SDR_POLISH_ORDER", true),
        Itn = Flag(environment, "SDR_FMT_ITN", true),
    };

    // Unset means the default, and a value that means nothing is not an error: the switch
    // meant to change one transform must not silently change the rest.
    internal static bool Flag(IReadOnlyDictionary<string, string> environment, string name, bool fallback) =>
        environment.TryGetValue(name, out string? value)
            ? value switch { "1" => true, "0" => false, _ => fallback }
            : fallback;

    // Logged every run, so the settings of a session can be reproduced.
    public string LogLine =>
        "Format: " + string.Join(" ", new[] {
            ("SDR_FMT_BACKTRACK", Backtrack), ("SDR_FMT_LISTS", Lists), ("SDR_FMT_FILLERS", Fillers),
            ("SDR_PUNCT_DIGITS", PunctDigits), ("SDR_POLISH_ORDER", PolishOrder), ("SDR_FMT_ITN", Itn) }
            .Select(v => $"{v.Item1}={(v.Item2 ? 1 : 0)}"));

    /// <summary>
    /// Only the filler and backtrack switches reach the flow rules.
    /// </summary>
    internal FlowRules.Options FlowOptions => new()
    {
        Fillers = Fillers,
        Backtrack = Backtrack,
    };
}

// The term measures, each switched on its own, `Off` turning all of them off.
public sealed record TermSwitches
{
    public bool Aliases { get; init; } = true;
    public bool LearnAliases { get; init; } = true;
    public bool Devoice { get; init; } = true;
    /// <summary>
    /// This is off by default here and in FromEnvironment, and the two places have to agree.
    /// </summary>
    public bool DevoiceStarter { get; init; }
    public bool AndWindow { get; init; } = true;
    public bool GlossaryShort { get; init; }

    public static readonly TermSwitches Defaults = new();
    /// <summary>
    /// The same as setting every variable to "0".
    /// </summary>
    public static readonly TermSwitches Off = new()
    { Aliases = false, LearnAliases = false, Devoice = false,
      DevoiceStarter = false, AndWindow = false, GlossaryShort = false };

    /// <summary>
    /// Only "1" and "0" are read; "true", "yes" or " 1" leave the default in place.
    /// </summary>
    public static TermSwitches FromEnvironment(IReadOnlyDictionary<string, string> environment) => new()
    {
        Aliases = FormatSwitches.Flag(environment, "SDR_TERM_ALIASES", true),
        LearnAliases = FormatSwitches.Flag(environment, "SDR_LEARN_ALIASES", true),
        Devoice = FormatSwitches.Flag(environment, "SDR_TERM_DEVOICE", true),
        DevoiceStarter = FormatSwitches.Flag(environment, "SDR_TERM_DEVOICE_STARTER", false),
        AndWindow = FormatSwitches.Flag(environment, "SDR_TERM_AND_WINDOW", true),
        GlossaryShort = FormatSwitches.Flag(environment, "SDR_GLOSSARY_SHORT", false),
    };

    /// <summary>
    /// LearnAliases and GlossaryShort are not passed to the spelling options.
    /// </summary>
    internal TermSpelling.Options Options => new()
    {
        Aliases = Aliases, Devoice = Devoice, DevoiceStarter = DevoiceStarter, AndWindow = AndWindow,
    };

    /// <summary>
    /// Printed under the names FromEnvironment reads, as 1 and 0, so the pairs can be set back to
    /// repeat a run.
    /// </summary>
    public string LogLine =>
        "Terms: " + string.Join(" ", new[] {
            ("SDR_TERM_ALIASES", Aliases), ("SDR_LEARN_ALIASES", LearnAliases),
            ("SDR_TERM_DEVOICE", Devoice), ("SDR_TERM_DEVOICE_STARTER", DevoiceStarter),
            ("SDR_TERM_AND_WINDOW", AndWindow), ("SDR_GLOSSARY_SHORT", GlossaryShort) }
            .Select(v => $"{v.Item1}={(v.Item2 ? 1 : 0)}"));
}
