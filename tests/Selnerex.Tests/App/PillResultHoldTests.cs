/*
 * Checks that PillResultHold hides a result only through the latest timer it scheduled. Each Shown
 * call cancels any pending hide. A result state schedules its own delay, 2.4 s for an insert and
 * 3.0 s for silence, and a lasting state schedules none. Timers are captured in a list and fired
 * by hand, so stale callbacks can be run on purpose.
 */
using Selnerex.Dictation;
using Selnerex.Pill;

namespace Selnerex.Tests.App;

[TestClass]
public class PillResultHoldTests
{
    [TestMethod]
    public void ResultHidesAfterItsHoldUnlessANewerStateCame()
    {
        var timers = new List<(TimeSpan Delay, Action Work)>();
        var hides = 0;
        var hold = new PillResultHold((delay, work) => timers.Add((delay, work)), () => hides++);

        hold.Shown(new PillState.Inserted("Notepad"));
        hold.Shown(new PillState.Silence());
        Assert.AreEqual(TimeSpan.FromSeconds(2.4), timers[0].Delay);
        Assert.AreEqual(TimeSpan.FromSeconds(3.0), timers[1].Delay);
        timers[0].Work();
        Assert.AreEqual(0, hides, "the inserted timer is stale once silence showed");
        timers[1].Work();
        Assert.AreEqual(1, hides);

        // A state that stays (listening) sets no timer but still cancels the pending hide.
        hold.Shown(new PillState.Refused(RefuseReason.TooBrief));
        hold.Shown(new PillState.Listening("", 0));
        Assert.AreEqual(3, timers.Count);
        timers[2].Work();
        Assert.AreEqual(1, hides);
    }
}
