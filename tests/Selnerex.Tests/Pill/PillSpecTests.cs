/*
 * Builds pill specs from pill states in English and Russian, using a measurer with fixed character
 * widths. It then checks width limits, keys, accessible names, the countdown text, and the glyphs
 * and titles of refusals.
 */
using Selnerex.Pill;

namespace Selnerex.Tests.Pill;

/// <summary>Measures every character at 0.6 of the text size, a little wider when bold.</summary>
sealed class FixedMeasurer : IPillTextMeasurer
{
    /// <summary>
    /// A weight of 600 or more counts as bold.
    /// </summary>
    public double Width(string text, double size, int weight, bool tabular = false) =>
        text.Length * size * (weight >= 600 ? 0.62 : 0.6);
}

[TestClass]
public class PillSpecTests
{
    static readonly FixedMeasurer Measure = new();

    [TestMethod]
    [DataRow("en")]
    [DataRow("ru")]
    public void LongTextIsHeldToTheWidestPill(string language)
    {
        var text = PillText.For(language);
        var word = string.Concat(Enumerable.Repeat("Pneumonoultramicroscopic", 3));
        // The word is 72 characters long, and its spec is held to MaxWidth. The spaces around it
        // are trimmed in both the key and the accessible name.
        var learned = PillSpec.Make(new PillState.Learned("  " + word + " "), text, Measure)!;
        Assert.AreEqual(PillLayout.MaxWidth, learned.Width);
        Assert.AreEqual("learned." + word, learned.Key);
        Assert.AreEqual(text.Learned + ", " + word, learned.AccessibleName);

        // A short label still gets the narrowest pill, and widths are even.
        var limit = PillSpec.Make(new PillState.Limit(), text, Measure)!;
        Assert.IsTrue(limit.Width >= PillLayout.MinWidth && limit.Width % 2 == 0);

        // The countdown rounds up and keeps the stop button.
        var ending = PillSpec.Make(new PillState.HandsFree(541, "", 2.1), text, Measure)!;
        Assert.AreEqual("0:03", ending.Timer);
        Assert.IsTrue(ending.HasStop);
        Assert.AreEqual("handsFree.left", ending.Key);
        Assert.AreEqual(ending.AccessibleName, ending.Announcement);
        // The hidden state has no spec at all.
        Assert.IsNull(PillSpec.Make(new PillState.Hidden(), text, Measure));
    }

    [TestMethod]
    [DataRow("en", "Too short")]
    [DataRow("ru", "Слишком коротко")]
    public void RefusalsDrawTheirOwnGlyphAndText(string language, string tooBrief)
    {
        var text = PillText.For(language);
        // Each refusal reason gets its own symbol, both in the warning tone, and the too-brief
        // refusal is also announced.
        var brief = PillSpec.Make(new PillState.Refused(RefuseReason.TooBrief), text, Measure)!;
        Assert.AreEqual(new PillMark.Symbol(PillSymbol.Waveform, PillTone.Warn), brief.Mark);
        Assert.AreEqual(tooBrief, ((PillTextPart.Label)brief.Text).Title);
        Assert.IsNotNull(brief.Announcement);

        var secure = PillSpec.Make(new PillState.Refused(RefuseReason.SecureField), text, Measure)!;
        Assert.AreEqual(new PillMark.Symbol(PillSymbol.Prohibited, PillTone.Warn), secure.Mark);
        Assert.AreEqual(text.NotInserted, ((PillTextPart.Label)secure.Text).Title);
    }
}
