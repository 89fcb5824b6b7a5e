using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Threading;
using Selnerex.Core.Text;
using Application = System.Windows.Application;

namespace Selnerex.Insert;

/// <summary>
/// Instant mode: insert now, investigate later.
///
/// The finished sentence goes into the focused element at once, and this watches what happens next. If the user presses Enter, paste is no longer what meets Enter, so the watch
/// stops with a verdict. If they go and fix something, a corrected version shows up inline about a second and a half later. Review never waits on this; it only hands over an
/// already finished change, so the review window does not open, does not steal focus, and does not put a sentence in a box that is mid paste.
///
/// This measures the state rather than guessing from keys, for the reasons given on <see cref="EditCheck"/>: copy and cut change the selection but not the field, arrow
/// keys and clicks change neither, and neither reports Enter. And a change is recognised only when the text inside the current selection changes; anywhere else is the
/// user typing somewhere that is not the field, not a correction.
/// </summary>
public sealed class CorrectionWatch
{
	CancellationTokenSource cts;
	Run run;

	/// A field longer than this is so far outside a paste that we stop reading it, which is also what keeps the scan from asking the target app for its whole body.
	const int MaxDocument = 20000;

	[DllImport("user32.dll")]
	static extern nint GetForegroundWindow();

	[DllImport("user32.dll")]
	static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

	readonly Dispatcher ui = Application.Current.Dispatcher;

	/// Everything that belongs to one watch, so that the next one starts clean.
	/// Finished at most once, through Interlocked.Exchange. The loop reads and reports off the dispatcher thread, because reading the target is accessibility round
	/// trips to the app being watched; so Commit posts the change back to the dispatcher, and Finish posts the verdict there for the same reason.
	sealed class Run(string text, Action<Replacement> onChange, Action<EditCheck.Result> onEditCheck)
	{
		public readonly Stopwatch Began = Stopwatch.StartNew();
		public readonly EditCheck Check = new(text);
		public bool Verified;
		/// <summary>
		/// This is set from the dispatcher and read by the loop on another thread, so volatile
		/// keeps the loop from acting on a stale value.
		/// </summary>
		public volatile bool Paused;
		public Replacement Latest;
		Replacement reported;
		int finished;
		public Action<Replacement> OnChange = onChange;
		readonly Dispatcher ui = Application.Current.Dispatcher;

		public void Commit()
		{
			// The callback is read once into a local because StopLearning or the loop can clear
			// OnChange between the check and the post.
			var change = OnChange;
			// Nothing is posted when no callback remains or when Latest is what was last reported,
			// so calling Commit on every tick reports each change once.
			if(change == null || Latest == reported)
				return;
			reported = Latest;
			var latest = Latest;
			ui.BeginInvoke(() => change(latest));
		}

		public void Finish(EditCheck.End end)
		{
			if(Interlocked.Exchange(ref finished, 1) == 1)
				return;
			// Commit runs first so that a pending change reaches the dispatcher ahead of the
			// verdict.
			Commit();

			// A run whose insertion never read back reports Unverified, whatever end reason it was
			// given.
			var result = Verified
				? Check.Finish(end, Began.Elapsed.TotalSeconds)
				: EditCheck.Result.NotWatchedBecause(EditCheck.NotWatched.Unverified);
			ui.BeginInvoke(() => onEditCheck(result));
		}
	}

	/// Ends the watch and says why.
	public void Stop(EditCheck.End reason = EditCheck.End.NextDictation)
	{
		cts?.Cancel();
		cts = null;
		// The run is cleared before Finish, so the loop's run != r check treats this run as
		// superseded.
		var r = run;
		run = null;
		if(r == null)
			return;
		r.Finish(reason);
	}

	/// Instant mode: the insertion is already on the page. The verdict is left to its seven second clock rather than being ended the moment the user leaves the window,
	/// which is how a correction they are still making would otherwise be thrown away. Only the callback goes, because it is what must not fire: there is no review empty
	/// for a silent outcome to enter.
	public void StopLearning()
	{
		if(run != null)
			run.OnChange = null;
	}

	/// Pausing suspends the readings of the field; the watch's own clock keeps running while it is paused.
	public void Pause()
	{
		if(run != null)
			run.Paused = true;
	}

	public void Resume()
	{
		if(run != null)
			run.Paused = false;
	}

	/// Watches the element that was focused when the paste was sent.
	///
	/// The element and process are captured in the caller's transaction rather than being re-derived from the foreground window here. The watch starts on the next message
	/// pump turn, and the user can Alt+Tab back to the target while it is still reading its foundation; re-deriving focus would start the session on whoever came forward,
	/// while ending it on the target's own loss of focus would then rely on that transaction still being the one in the table.
	///
	/// <paramref name="onEditCheck"/> fires exactly once per run: when the field is judged good, is left, disappears, or send gives up on it. Review keeps it and
	/// applies it to the finished sentence it ships, which is what lets a later edit supersede the fix idempotently; instant mode ignores it entirely, but arms the
	/// verdict clock regardless so that switching windows while the correction is still being made cannot end the session early.
	public void Watch(string text, DictationContext context, Action<EditCheck.Result> onEditCheck, Action<Replacement> onChange)
	{
		// Read normalizes the field the same way, so "a\r\nb" here still matches "a\nb" read back.
		text = Normalize(text);
		// Each rejection still stops the previous watch and posts exactly one verdict on the
		// dispatcher, as a finished run would.
		if(context.Secure)
		{
			Stop();
			ui.BeginInvoke(() => onEditCheck(EditCheck.Result.NotWatchedBecause(EditCheck.NotWatched.Secure)));
			return;
		}

		if(!context.Editable)
		{
			Stop();
			ui.BeginInvoke(() => onEditCheck(EditCheck.Result.NotWatchedBecause(EditCheck.NotWatched.NotEditable)));
			return;
		}

		if(context.Selection.Length != 0)
		{
			Stop();
			ui.BeginInvoke(() => onEditCheck(EditCheck.Result.NotWatchedBecause(EditCheck.NotWatched.Selection)));
			return;
		}

		if(context.ElementId == null)
		{
			Stop();
			ui.BeginInvoke(() => onEditCheck(EditCheck.Result.NotWatchedBecause(EditCheck.NotWatched.NoElement)));
			return;
		}

		if(context.ProcessId == Environment.ProcessId)
		{
			Stop();
			ui.BeginInvoke(() => onEditCheck(EditCheck.Result.NotWatchedBecause(EditCheck.NotWatched.OwnApp)));
			return;
		}

		var n = text.Length;
		if(n is < 1 or > 2048)
		{
			Stop();
			ui.BeginInvoke(() => onEditCheck(EditCheck.Result.NotWatchedBecause(EditCheck.NotWatched.Length)));
			return;
		}

		var id = context.ElementId;
		// Reads go to the thread pool so that accessibility round trips never block the
		// dispatcher. The length passed is the normalized one.
		Track(text, baseline => Task.Run(() => Read(id, context.ProcessId, text.Length, baseline)), onEditCheck, onChange);
	}

	/// Runs one watch end to end, against whatever <paramref name="read"/> says is true and whatever <paramref name="text"/> is.
	/// <paramref name="read"/> is passed the <see cref="Sample"/> that was verified as the baseline, or <c>null</c> while the insertion
	/// has not been read back yet.
	void Track(string text, Func<Sample, Task<Sample>> read, Action<EditCheck.Result> onEditCheck, Action<Replacement> onChange)
	{
		// Any earlier run is finished as NextDictation before this one takes its place.
		Stop();
		var r = new Run(text, onChange, onEditCheck);
		run = r;
		var token = (cts = new()).Token;
		_ = LoopAsync();

		async Task LoopAsync()
		{
			var baseStart = r.Began.Elapsed;
			Sample baseline = null;
			string lastObserved = null;
			// The end stays Time when the sixty seconds run out or when the text never reads
			// back. In the second case Finish reports Unverified, because Verified is false.
			var end = EditCheck.End.Time;
			try
			{
				// Sixty seconds are counted from Began, which keeps counting through pauses.
				while(!token.IsCancellationRequested && r.Began.Elapsed < TimeSpan.FromSeconds(60))
				{
					// The loop polls every 80 ms until the insertion is verified, then every 300
					// ms. Cancellation throws here and is swallowed below, since Stop has already
					// reported.
					await Task.Delay(baseline == null ? 80 : 300, token);
					if(r.Paused)
						continue;
					var sample = await read(baseline);
					// If Stop ran during the read, the sample belongs to a cancelled run and is
					// dropped.
					if(token.IsCancellationRequested)
						break;
					var now = r.Began.Elapsed;
					if(baseline != null)
					{
						if(sample == null)
						{
							end = EditCheck.End.LeftField;
							break;
						}

						// An all-empty sample is what Read returns once the document has been
						// emptied.
						if(sample.Text.Length == 0 && sample.Prefix.Length == 0 && sample.Suffix.Length == 0)
						{
							end = EditCheck.End.Cleared;
							break;
						}

						if(sample.Prefix != baseline.Prefix || sample.Suffix != baseline.Suffix)
						{
							end = EditCheck.End.Surroundings;
							break;
						}

						r.Check.Observe(sample.Text, now.TotalSeconds);
						// The inserted span is gone. Any pending change is posted and the callback
						// dropped, but the watch keeps running for its verdict.
						if(sample.Text.Length == 0)
						{
							r.Commit();
							r.OnChange = null;
							continue;
						}

						var fixedSentence = WordCorrections.ReplacementOf(text, sample.Text);
						// There is no fix now, the reading before had one, and the text extends
						// that reading across a space or punctuation, so the user has typed past
						// the insertion. For example, a fixed reading "abc" followed by an unfixed
						// "abc, d" ends as WroteOn.
						if(fixedSentence == null && lastObserved != null
							&& sample.Text.StartsWith(lastObserved, StringComparison.Ordinal) && sample.Text.Length > lastObserved.Length
							&& (char.IsWhiteSpace(sample.Text[lastObserved.Length]) || char.IsPunctuation(sample.Text[lastObserved.Length])))
						{
							end = EditCheck.End.WroteOn;
							break;
						}

						// Only a reading that produced a fix is remembered, so WroteOn needs
						// one immediately before it.
						lastObserved = fixedSentence == null ? null : sample.Text;
						if(r.Latest != fixedSentence)
						{
							// A change is held for at least a second before it is shown. Ordinary typing goes through all kinds of sentences while it is
							// still a sentence; announcing each one would be a banner that flickers. And whatever is currently correct was on offer
							// already, so a new fix does not blank out the old one while it waits.
							r.Latest = fixedSentence;
							baseStart = now;
						}
						else if(now >= baseStart + TimeSpan.FromSeconds(1))
							r.Commit();
					}
					else if(sample != null && sample.Text == text)
					{
						baseline = sample;
						r.Verified = true;
					}
					else if(now >= TimeSpan.FromSeconds(1))
					{
						// The text never read back within a second, so this element was not the field we inserted into.
						// Measuring it from here would be measuring somebody else's text, so we stop rather than watch on.
						break;
					}
				}

				// A cancelled or replaced run must not call Stop, because that would finish the
				// newer run, and this run has already been reported.
				if(token.IsCancellationRequested || run != r)
					return;
				Stop(end);
			}
			catch(OperationCanceledException)
			{
			}
		}
	}

	/// Reads the focused element and where the change sits in it.
	///
	/// Using the matching <see cref="AutomationElement.FromPoint"/> would be a mistake, because that is the click hit test: a Chromium field can hand back the document
	/// inside it where DOM focus is one level further in, which is exactly where the caret lands.
	///
	/// The returned sample is compared to the previous one, and for the insertion it is interpreted in full. A field that hosts other controls around the one we typed
	/// into, a chat box with the dictated sentence in the middle, resolves to a different document on every reading when interpreted in full: the healthy sentence then
	/// looks longer than the screen while verification cannot land, the watch ends as LeftField, and Correct would stay enabled on a correction the reader can verify
	/// says is not there. Against a baseline the only thing that has to stay the same is the band of document around the change, which a sibling's text above or below it
	/// cannot disturb.
	static Sample Read(int[] id, uint pid, int insertedLength, Sample baseline)
	{
		try
		{
			// A target in the background reads as null, and after the baseline the loop ends that
			// as LeftField.
			GetWindowThreadProcessId(GetForegroundWindow(), out var foreground);
			if(foreground != pid)
				return null;
			var el = AutomationElement.FocusedElement;
			if(el == null || el.Current.ProcessId != pid || !Automation.Compare(el.GetRuntimeId(), id))
				return null;
			if(el.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty, true) is true)
				return null;
			if(!el.TryGetCurrentPattern(TextPattern.Pattern, out var p))
				return null;
			var pattern = (TextPattern)p;
			// Asking for one character past the limit is how an oversized document is told apart
			// from one exactly at it.
			var raw = pattern.DocumentRange.GetText(MaxDocument + 1);
			if(raw.Length > MaxDocument)
				return null;
			var document = Normalize(raw);
			var documentLength = document.Length;
			// This applies only after the baseline. Before it, an empty field puts the start below
			// zero and reads as null.
			if(baseline != null && documentLength == 0)
				// The whole field was emptied after the insertion was verified. An empty sample is what tells the loop so.
				return new("", "", "", 0, 0);
			var selection = pattern.GetSelection();
			if(selection.Length == 0)
				return null;

			var range = pattern.DocumentRange.Clone();
			range.MoveEndpointByRange(TextPatternRangeEndpoint.Start, selection[0], TextPatternRangeEndpoint.Start);
			// The characters before the caret are the document length minus the text from the
			// caret to the end. For example, a 30-character document with 8 after the caret gives
			// 22.
			var after = documentLength - Normalize(range.GetText(MaxDocument + 1)).Length;
			int start;
			int selectionEnd;
			if(baseline != null)
			{
				// The change is begun where the baseline began, in time to find it again, and it is not ended by what has already gone. It is ended by what has
				// not arrived yet.
				//
				// Everything the invariant treats as fixed is the document around the change, and that is all this trusts. What lies between may differ between two
				// readings, because it is what is being measured, and it is clipped to the most the insertion could ever have produced, so the largest difference a
				// single burst can make cannot look like a change of anything.
				start = baseline.Start;
				// The end is held at a fixed distance from the back, so typing inside the span
				// moves it. With a baseline tail of 5 and the document grown from 40 to 43, the
				// end is at 38.
				selectionEnd = documentLength - baseline.TailLength;
				// A caret outside the span reads as null, which the loop ends as LeftField.
				if(selectionEnd < start || after < start || after > selectionEnd)
					return null;
			}
			else
			{
				// Before the baseline, the insertion is taken to end at the caret. A caret at 22
				// with 6 inserted characters gives the span 16 to 22.
				start = after - insertedLength;
				selectionEnd = after;
				if(start < 0)
					return null;
			}

			if(selectionEnd > documentLength || selectionEnd - start > 2112)
				return null;
			// The context is up to twelve characters on each side, so a span starting at 5 gets a
			// five-character prefix.
			var prefix = Math.Min(12, start);
			var tail = Math.Min(12, documentLength - selectionEnd);
			return new(document[start..selectionEnd], document[(start - prefix)..start], document[selectionEnd..(selectionEnd + tail)], start, documentLength - selectionEnd);
		}
		catch(Exception)
		{
			// Automation throws freely against apps that are closing or mid-negotiation. Every one of those is a read we could not make, and the
			// caller already has a budget that ends the watch without ever claiming a verdict. Letting it propagate instead would fault the
			// whole transaction, which is a worse failure than asking Insert again.
			return null;
		}
	}

	/// <summary>
	/// CRLF and lone CR both become LF, so every index in Read is counted on LF-only text.
	/// </summary>
	static string Normalize(string s) => s.Contains('\r') ? s.Replace("\r\n", "\n").Replace('\r', '\n') : s;

	/// One reading of the field: the text where the insertion sits, up to twelve characters on either side of it, where it begins counted from the front of the
	/// document (Start) and where it ends counted from the back (TailLength). Against a baseline both edges stay where the baseline put them, so what lies strictly
	/// between them is the text the user is changing.
	sealed record Sample(string Text, string Prefix, string Suffix, int Start, int TailLength);
}
