using Selnerex.Core.Text;
using Selnerex.Dictation;

namespace Selnerex.Tests.CoreText;

[TestClass]
public sealed class CorrectionLearnerTests
{
    [TestMethod]
    // As the app drives it: each correction reported with the settings of the moment and the gate
    // that waits across launches. A pair is learned the second time it is seen; with learning off
    // nothing is counted or learned.
    public void ACorrectionSeenTwiceIsLearned()
    {
        var s = new Selnerex.Model.Settings { LearnCorrections = true, Replacements = [new("colour", "color")] };
        var pair = new Replacement("recieve", "receive");
        var gate = new LearningGate();
        var first = new CorrectionLearner().Report(pair, TextSteps.Settings(s), gate);
        Assert.AreEqual((null, true), (first.Replacements, first.GateChanged));
        // The waiting pair is saved, and read back at the next launch by a new learner.
        gate = LearningGate.FromJson(gate.ToJson());
        var second = new CorrectionLearner().Report(pair, TextSteps.Settings(s), gate);
        CollectionAssert.AreEqual(new[] { new Replacement("colour", "color"), pair }, second.Replacements);
        Assert.AreEqual(pair, second.Announce);
        // Within one launch the same learner asks the gate again, so the second sighting is learned.
        var learner = new CorrectionLearner();
        var seen = new LearningGate();
        learner.Report(pair, TextSteps.Settings(s), seen);
        Assert.AreEqual(pair, learner.Report(pair, TextSteps.Settings(s), seen).Announce);

        s.LearnCorrections = false;
        var off = new LearningGate([pair]);
        var update = new CorrectionLearner().Report(pair, TextSteps.Settings(s), off);
        Assert.AreEqual((null, null, false, 1), (update.Replacements, update.Announce, update.GateChanged, off.Waiting));
    }
}
