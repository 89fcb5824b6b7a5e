namespace Selnerex;

using System.Text.Json.Nodes;
using Selnerex.Bridge;

// AccountAdapter forwards the account commands to an inner implementation and
// hands the sign-in state, the callback and the activation events to the App.
public sealed class AccountAdapter : IAccountServices
{
	/// <summary>
	/// Only State, Handle and DataDeletedOnThisPC reach inner. The sign-in check, the callback and
	/// both events go to the delegates, so this adapter never calls inner's versions of them.
	/// </summary>
	public AccountAdapter(IAccountServices inner, Func<bool> needsSignIn,
		Func<Uri, Task> callback, Action becameActive, Action listsChanged)
	{
		this.inner = inner;
		this.needsSignIn = needsSignIn;
		this.callback = callback;
		this.becameActive = becameActive;
		this.listsChanged = listsChanged;
	}

	/// <summary>
	/// The delegate runs on every read, so the answer follows the App's state at that moment.
	/// </summary>
	public bool NeedsSignIn => needsSignIn();

	public JsonObject? State() => inner.State();

	public Task<string?> Handle(string cmd, JsonObject args) => inner.Handle(cmd, args);

	public void DataDeletedOnThisPC() => inner.DataDeletedOnThisPC();

	public Task HandleCallback(Uri uri) => callback(uri);

	public void BecameActive() => becameActive();

	public void ListsChanged() => listsChanged();

	IAccountServices inner;
	Func<bool> needsSignIn;
	Func<Uri, Task> callback;
	Action becameActive;
	Action listsChanged;
}
