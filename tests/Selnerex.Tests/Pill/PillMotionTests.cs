/*
 * Checks the pill's animation timing. Timeline durations must equal a hold plus the settle time of
 * whichever spring a change uses. A single PillChannel must reach its target under a delayed
 * spring, an eased fade, a colour change and no animation at all. It also pins the wire codes
 * under which the screen spots are stored.
 */
using Selnerex.Pill;

namespace Selnerex.Tests.Pill;

[TestClass]
public class PillMotionTests
{
    [TestMethod]
    public void TimelineDurationsFollowTheirSprings()
    {
        var morph = PillSpringMath.SettleTime(PillMetrics.Morph);
        var collapse = PillSpringMath.SettleTime(PillMetrics.Collapse);
        // Showing from nothing waits DropHold before the morph spring starts. Showing over an
        // existing 150-wide pill morphs at once.
        Assert.AreEqual(PillTimeline.DropHold + morph, PillTimeline.Duration(PillTimeline.Show(200, PillStage.None, false)), 1e-9);
        Assert.AreEqual(morph, PillTimeline.Duration(PillTimeline.Show(200, PillStage.Pill(150), false)), 1e-9);
        Assert.AreEqual(PillTimeline.CollapseHold + collapse, PillTimeline.Duration(PillTimeline.Hide(false, false)), 1e-9);
        // Growing rides the morph spring, shrinking the collapse one, and an equal width lands at once.
        Assert.AreEqual(morph, PillTimeline.Duration(PillTimeline.Change(150, 200, false)), 1e-9);
        Assert.AreEqual(collapse, PillTimeline.Duration(PillTimeline.Change(200, 150, false)), 1e-9);
        // An unchanged width gives a zero-length timeline, and so does Hide(true, true).
        Assert.AreEqual(0, PillTimeline.Duration(PillTimeline.Change(200, 200, false)));
        Assert.AreEqual(0, PillTimeline.Duration(PillTimeline.Hide(true, true)));
    }

    /// <summary>Steps at 60 frames a second until the channel stops; returns the time it took.</summary>
    static double Settle(PillChannel channel)
    {
        var time = 0.0;
        while (channel.Step(1 / 60.0))
        {
            time += 1 / 60.0;
            // The five-second bound turns a channel that never stops into a failed assertion
            // instead of an endless loop.
            Assert.IsTrue(time < 5, "the channel never settled");
        }
        return time;
    }

    [TestMethod]
    public void ChannelSettlesOnItsTarget()
    {
        var spring = new PillChannel(0, 0.01);
        // The spring's 0.1 acts as a start delay. At 0.05 s the value is still 0, and after a
        // further 0.1 s it lies between 0 and 100.
        spring.To(100, new PillAnim.Spring(PillMetrics.Morph, 0.1));
        Assert.IsTrue(spring.IsAnimating);
        spring.Step(0.05);
        Assert.AreEqual(0, spring.Value, "the delay holds the value");
        spring.Step(0.1);
        Assert.IsTrue(spring.Value > 0 && spring.Value < 100);
        // Moving value and target together keeps the course: it lands 10 further on.
        spring.Shift(10);
        var time = Settle(spring);
        Assert.AreEqual(110, spring.Value);
        Assert.AreEqual(110, spring.Target);
        Assert.IsFalse(spring.IsAnimating);
        // The bound adds the 0.1 start delay to the morph spring's settle time.
        Assert.IsTrue(time <= PillSpringMath.SettleTime(PillMetrics.Morph) + 0.1);

        var fade = new PillChannel(0, 0.001);
        fade.To(1, new PillAnim.Fade(PillFade.FadeOut, 0));
        // Halfway through, the fade's value equals the ease curve at 0.5. The rest of the fade
        // then completes within one frame of FadeOut in total.
        fade.Step(PillMetrics.FadeOut / 2);
        Assert.AreEqual(PillMetrics.Ease.Evaluate(0.5), fade.Value, 1e-9);
        var fading = PillMetrics.FadeOut / 2 + Settle(fade);
        Assert.AreEqual(1, fade.Value);
        Assert.AreEqual(PillMetrics.FadeOut, fading, 1 / 60.0);

        var colour = new PillChannel(1, 0.001);
        colour.To(0, new PillAnim.Colour());
        // A colour change runs for ColourDuration, give or take one frame.
        Assert.AreEqual(PillMetrics.ColourDuration, Settle(colour), 1 / 60.0);
        Assert.AreEqual(0, colour.Value);

        // No animation snaps at once.
        colour.To(0.5, null);
        Assert.AreEqual(0.5, colour.Value);
        Assert.IsFalse(colour.Step(1 / 60.0));
    }

    [TestMethod]
    public void SpotsKeepTheirWireCodes()
    {
        // The codes follow the order of All: the top row left to right, then the two middle sides,
        // then the bottom row. An unknown code or a null reads back as null.
        var codes = PillSpots.All.Select(PillSpots.ToWire).ToArray();
        // The settings store the same eight codes (004 Settings.PillSpots), and each reads back.
        CollectionAssert.AreEqual(new[] { "tl", "tc", "tr", "ml", "mr", "bl", "bc", "br" }, codes);
        foreach (var spot in PillSpots.All) Assert.AreEqual(spot, PillSpots.FromWire(spot.ToWire()));
        Assert.AreEqual("tc", PillSpots.Default.ToWire());
        Assert.IsNull(PillSpots.FromWire("top"));
        Assert.IsNull(PillSpots.FromWire(null));
    }
}
