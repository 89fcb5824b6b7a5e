/*
 * Maps the coordinator's CloudRequest onto a DictateRequest for cloud.Dictate, field by field, and
 * maps the reply back into a CloudResult.
 */
namespace Selnerex;

using Selnerex.Cloud;
using Selnerex.Dictation;

// CloudDictate gives the dictation coordinator its cloud path over
// CloudServices; failures come back as an error code instead of an exception.
public sealed class CloudDictate : ICloudDictate
{
	public CloudDictate(CloudServices cloud) => this.cloud = cloud;

	public bool IsConfigured => cloud.Dictate.IsConfigured;

	public void WarmUp() => cloud.Dictate.WarmUp();

	public async Task<CloudResult> DictateAsync(CloudRequest r, CancellationToken ct)
	{
		try
		{
			// Every field is copied under the same name except OperationAccount, which becomes
			// OperationAccountId.
			var raw = await cloud.Dictate.DictateAsync(new DictateRequest
			{
				Languages = r.Languages, Mode = r.Mode, AppName = r.AppName,
				Before = r.Before, After = r.After, Selection = r.Selection,
				Words = r.Words, Transcript = r.Transcript, BudgetMs = r.BudgetMs,
				Elapsed = r.Elapsed,
				OperationId = r.OperationId, OperationAccountId = r.OperationAccount,
			}, ct);
			return new CloudResult(raw.Text, raw.Raw, null, raw.Language, raw.PolishApplied, raw.Ms);
		}
		catch (DictateException e)
		{
			// The exception's Code fills the error slot; text, raw, language and ms are null and
			// polish is false.
			return new CloudResult(null, null, e.Code, null, false, null);
		}
		catch (OperationCanceledException)
		{
			// Every cancellation, including one raised through ct and TaskCanceledException, which
			// derives from OperationCanceledException, is reported as "timeout".
			return new CloudResult(null, null, "timeout", null, false, null);
		}
	}

	CloudServices cloud;
}
