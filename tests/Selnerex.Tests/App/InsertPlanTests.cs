/*
 * Checks how the insert planner turns a saved field reading and a fresh one into an action.
 * Environment builds the context from both readings and whether the window is the same. Decide
 * picks paste, copy-only or refuse, with a reason. Fit, ForEdit, RestoreDelay and Verdict each
 * refine or check that choice. Each case derives a variant of one editable field with a `with`
 * expression, so only the property under test differs.
 */
using Selnerex.Insert;

namespace Selnerex.Tests.App;

[TestClass]
public sealed class InsertPlanTests
{
    private static readonly FieldFacts Field = new()
    {
        Editable = true, Read = FieldRead.Ok, Role = 50004, ElementId = [42, 1], AppId = "notepad.exe",
    };

    /// <summary>
    /// Runs the two planner steps in the order they go: Environment first, then Decide, with the
    /// fixed text "hello" and intoSelf false. A case only varies the two readings and the known-app
    /// flag.
    /// </summary>
    private static InsertDecision Decide(FieldFacts saved, FieldFacts? now, bool knownApp = false)
    {
        var env = InsertPlan.Environment(saved, now, sameWindow: true, knownApp);
        return InsertPlan.Decide("hello", saved, env, knownApp, intoSelf: false);
    }

    [TestMethod]
    public void AnEditableFieldThatStayedGetsAPlainPaste()
    {
        var decision = Decide(Field, Field);
        Assert.AreEqual(new InsertDecision(InsertAction.Paste, ""), decision);
        Assert.AreEqual(FitAt.KeyDown, InsertPlan.Fit(decision, Field, InsertPlan.Environment(Field, Field, true, false)));
        // Text of a single space is refused as empty even on the field that just got a plain
        // paste, so the text alone is enough to refuse.
        Assert.AreEqual(new InsertDecision(InsertAction.Refuse, "empty"), InsertPlan.Decide(" ", Field,
            InsertPlan.Environment(Field, Field, true, false), false, false));
    }

    [TestMethod]
    public void ASecureFieldIsRefusedAndASecureInputOnlyCopied()
    {
        Assert.AreEqual(new InsertDecision(InsertAction.Refuse, "secureField"), Decide(Field with { Secure = true }, Field));
        var copy = Decide(Field, Field with { Secure = true });
        Assert.AreEqual(new InsertDecision(InsertAction.CopyOnly, "secureInput"), copy);
        // An edit never copies: the secure input refuses.
        Assert.AreEqual(InsertAction.Refuse, InsertPlan.ForEdit(copy, Field, InsertPlan.Environment(Field, Field, true, false)).Action);
    }

    [TestMethod]
    public void AReadOnlyFieldIsCopiedUnlessTheReadFailedOrTheAppIsListed()
    {
        var button = Field with { Editable = false, Role = 50000 };
        Assert.AreEqual(new InsertDecision(InsertAction.CopyOnly, "nonEditable"), Decide(button, button));
        // The same button, but its saved reading timed out, so read-only is not established. It
        // gets PasteAndKeep rather than the CopyOnly that a successful read gives.
        Assert.AreEqual(InsertAction.PasteAndKeep, Decide(button with { Read = FieldRead.Timeout }, button).Action);
        var slack = button with { AppId = "slack.exe" };
        Assert.AreEqual(InsertAction.PasteKnownApp, Decide(slack, slack, knownApp: true).Action);
        // Of the two known apps tried, only slack.exe gets the later restore delay; winword.exe
        // keeps the usual one, though the action is the same.
        Assert.AreEqual(InsertPlan.LateRestoreDelayMs, InsertPlan.RestoreDelay(InsertAction.PasteKnownApp, "slack.exe"));
        Assert.AreEqual(InsertPlan.RestoreDelayMs, InsertPlan.RestoreDelay(InsertAction.PasteKnownApp, "winword.exe"));
    }

    [TestMethod]
    public void AChangedFocusOnlyCopies()
    {
        var other = Field with { ElementId = [7] };
        // On a non-web app a different ElementId alone is enough for Changed, with both readings
        // otherwise equal.
        Assert.AreEqual(FocusVerdict.Changed, InsertPlan.Verdict(Field, other, false));
        Assert.AreEqual(new InsertDecision(InsertAction.CopyOnly, "focusChanged"), Decide(Field, other));
        // Another window is a changed focus whatever the reading says.
        Assert.AreEqual("focusChanged", InsertPlan.Decide("hello", Field,
            InsertPlan.Environment(Field, Field, sameWindow: false, false), false, false).Reason);
        // A failed new reading is unknown, which still pastes.
        Assert.AreEqual(FocusVerdict.Unknown, InsertPlan.Verdict(Field, other with { Read = FieldRead.RpcFailure }, false));
        // On a web engine the same control type is the same field.
        var page = Field with { AppId = "chrome.exe" };
        Assert.AreEqual(FocusVerdict.Same, InsertPlan.Verdict(page, page with { ElementId = [7] }, false));
    }
}
