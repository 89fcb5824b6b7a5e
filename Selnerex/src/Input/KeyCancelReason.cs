namespace Selnerex.Input;

/// <summary>Why the hook cancelled a hold; the controller logs its name.</summary>
public enum KeyCancelReason { OtherKey, Click, OtherModifier, Watchdog, TrustLost }
