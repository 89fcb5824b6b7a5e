/*
 * Enumerations shared across the text library: internal token and number-word categories, and
 * public choices of text mode, application category, dictation mode, local speech route and text
 * source.
 */
namespace Selnerex.Core.Text;

internal enum TokenKind
{
    Word,
    Mark,
    Space,
    Newline,
    Literal,
}

public enum TextMode
{
    Clean,
    Verbatim,
}

public enum AppCategory
{
    Chat,
    Code,
    Email,
    Document,
    Other,
    Browser,
}

public enum DictationMode
{
    Clean,
    Verbatim,
    Edit,
}

public enum LocalSpeechRoute
{
    GigaAM,
    Parakeet,
    Whisper,
    Extended,
    FullWhisper,
}

public enum TextSource
{
    Local,
    Cloud,
    Draft,
}

internal enum NumCls
{
    Zero,
    Unit,
    Teen,
    Tens,
    Hundreds,
    HundredWord,
    Scale,
    Oh,
    And,
    Sep,
}

internal enum NumTokKind
{
    Word,
    Num,
    Space,
    Punct,
}
