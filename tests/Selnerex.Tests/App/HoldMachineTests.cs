/*
 * Feeds HoldMachine timed inputs, in seconds, and checks the outputs each input returns. A hold
 * gives Press then Release. A quick second press gives DoubleTap, and the caller then confirms
 * hands-free with SetHandsFree. Presses more than DoubleTapWindow apart stay separate. Escape, a
 * click or the Watchdog time limit cancels a hold.
 */
using Selnerex.Input;
using In = Selnerex.Input.HoldMachine.InputKind;
using Out = Selnerex.Input.HoldMachine.OutputKind;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class HoldMachineTests
{
    /// <summary>
    /// Joins the output kinds, so an empty string means the input produced nothing.
    /// </summary>
    private static string Kinds(List<HoldMachine.Output> outputs) => string.Join(",", outputs.Select(o => o.Kind));

    [TestMethod]
    public void AHoldPressesAndReleases()
    {
        var m = new HoldMachine();
        Assert.AreEqual("Press", Kinds(m.Handle(In.KeyDown, 1)));
        // Held from 1 to 3 seconds, which is a hold rather than a tap.
        Assert.AreEqual("Release", Kinds(m.Handle(In.KeyUp, 3)));
        // A long hold leaves no tap behind, so the next press is a fresh one.
        Assert.IsNull(m.LastTapRelease);
        Assert.AreEqual("Press", Kinds(m.Handle(In.KeyDown, 3.1)));
    }

    [TestMethod]
    public void ADoubleTapTurnsHandsFreeAndTheKeyOrEscapeEndsIt()
    {
        var m = new HoldMachine();
        m.Handle(In.KeyDown, 1);
        m.Handle(In.KeyUp, 1.1);
        // Down at 1, up at 1.1, down at 1.3: the second press comes 0.2 s after the release,
        // inside the window, so it is a DoubleTap and not a Press.
        Assert.AreEqual(Out.DoubleTap, m.Handle(In.KeyDown, 1.3).Single().Kind);
        // The machine does not enter hands-free on its own; the caller tells it.
        m.SetHandsFree(true);
        // The second tap's release is swallowed; the next press stops hands-free.
        Assert.AreEqual("", Kinds(m.Handle(In.KeyUp, 1.4)));
        Assert.AreEqual(Out.Stop, m.Handle(In.KeyDown, 5).Single().Kind);
        Assert.IsFalse(m.IsHandsFree);

        m.Handle(In.KeyUp, 5.1);
        m.SetHandsFree(true);
        Assert.AreEqual(Out.Escape, m.Handle(In.Escape, 6).Single().Kind);
    }

    [TestMethod]
    public void TwoTapsTooFarApartAreTwoPresses()
    {
        var m = new HoldMachine();
        m.Handle(In.KeyDown, 1);
        m.Handle(In.KeyUp, 1.1);
        // Landing 0.05 s past DoubleTapWindow after the release makes this an ordinary press.
        Assert.AreEqual(Out.Press, m.Handle(In.KeyDown, 1.1 + HoldMachine.DoubleTapWindow + 0.05).Single().Kind);
    }

    [TestMethod]
    public void EscapeAClickOrTheWatchdogCancelsAHold()
    {
        var m = new HoldMachine();
        m.Handle(In.KeyDown, 0);
        var escape = m.Handle(In.Escape, 0.5).Single();
        Assert.AreEqual((Out.Cancel, KeyCancelReason.OtherKey), (escape.Kind, escape.Reason));
        // The cancelled key's release produces nothing.
        Assert.AreEqual("", Kinds(m.Handle(In.KeyUp, 0.6)));

        m.Handle(In.KeyDown, 1);
        Assert.AreEqual(KeyCancelReason.Click, m.Handle(In.Click, 2).Single().Reason);
        m.Handle(In.KeyUp, 2.1);

        m.Handle(In.KeyDown, 10);
        // Ticks are measured from the key down at 10: one second short of Watchdog nothing
        // happens, and at exactly Watchdog the hold is cancelled.
        Assert.AreEqual("", Kinds(m.Handle(In.Tick, 10 + HoldMachine.Watchdog - 1)));
        var watchdog = m.Handle(In.Tick, 10 + HoldMachine.Watchdog).Single();
        Assert.AreEqual((Out.Cancel, KeyCancelReason.Watchdog), (watchdog.Kind, watchdog.Reason));
    }
}
