/*
 * A state machine that turns timestamped key events, key-state probes and ticks into press,
 * release, cancel, double-tap and hands-free outputs. Handle is the single entry point: it deals
 * with trust loss, ticks, probes and the hands-free key first, clears probe counting on real key
 * edges, and then hands the event to Normal or HandsFree depending on the mode. The key field
 * moves between Up, Pressed and Muted, and Muted swallows events until a KeyUp or a confirming
 * pair of probes returns it to Up. Release records a short tap so that a following press can
 * become a double tap, while Cancel mutes the key.
 */
using System;
using System.Collections.Generic;


namespace Selnerex.Input;

public sealed class HoldMachine
{
   public const double ShowDelay = 0.13;
   /// <summary>
   /// A release that comes less than this after its press counts as a tap; for example, a press at
   /// 1.00 and a release at 1.20 record 1.20 as LastTapRelease.
   /// </summary>
   public const double TapMax = 0.25;
   /// <summary>
   /// A press at most this long after a recorded tap release becomes a DoubleTap instead of a
   /// Press.
   /// </summary>
   public const double DoubleTapWindow = 0.35;
   /// <summary>
   /// A press held this long is cancelled by the next Tick or probe.
   /// </summary>
   public const double Watchdog = 600;
   /// <summary>
   /// Once a press has been held this long, OtherModifier and ShiftUp no longer cancel it.
   /// </summary>
   public const double CancelGrace = 1.0;
   public const double ProbeInterval = 0.1;
   /// <summary>
   /// This many consecutive up probes, each after a down probe, are needed before the key is
   /// treated as released.
   /// </summary>
   public const int ProbesToRelease = 2;

   public enum InputKind
   {
      KeyDown, ShiftKeyDown, ChordDown, KeyUp, Escape, OtherKey,
      Click, OtherModifier, ShiftUp, TrustLost,
      HandsFreeKeyDown, HandsFreeKeyUp, Tick, Sleep,
      KeyStateDown, KeyStateUp
   }

   public enum OutputKind { Press, ShiftPress, Release, Cancel, DoubleTap, Stop, Escape, HandsFreeKey }

   public readonly record struct Output(OutputKind Kind, double At,
      KeyCancelReason Reason = KeyCancelReason.OtherKey);

   private enum KeyState { Up, Pressed, Muted }

   private KeyState key = KeyState.Up;
   public bool IsHandsFree { get; private set; }
   public double? LastTapRelease { get; private set; }
   private double pressedSince;
   private bool pressHeldShift;
   private double? handsFreeKeyArmed;

   private double? firstUpProbe;
   private int upProbes;
   public bool ProbeSawDown { get; private set; }


   /// <summary>
   /// Tap and arm state are cleared so that toggling the mode cannot complete a double tap. Turning
   /// the mode on while the key is held mutes it, so the later KeyUp yields no Release.
   /// </summary>
   public void SetHandsFree(bool on)
   {
      LastTapRelease = null;
      handsFreeKeyArmed = null;

      if (on && key != KeyState.Up)
      {
         key = KeyState.Muted;
         pressHeldShift = false;
      }

      IsHandsFree = on;
   }


   public bool IsKeyDown => key != KeyState.Up;

   public bool IsPressed => key == KeyState.Pressed;

  public void Reset()
    {
        key = KeyState.Up;
        IsHandsFree = false;
        LastTapRelease = null;
        pressHeldShift = false;
        handsFreeKeyArmed = null;
     ProbeSawDown = false;
   ResetProbes();
    }

   public List<Output> Handle(InputKind input, double t)
   {
 if (input == InputKind.TrustLost)
      {
         // Cancel is reported only if a press or hands-free mode was active.
         bool was = IsPressed || IsHandsFree;
      Reset();
         return was ? [new Output(OutputKind.Cancel, t, KeyCancelReason.TrustLost)] : [];
      }

      if (input == InputKind.Tick)
     return CheckWatchdog(t);

      if (input == InputKind.KeyStateDown || input == InputKind.KeyStateUp)
  return Probe(input == InputKind.KeyStateDown, t);

      if (input == InputKind.HandsFreeKeyDown)
      {
         // Arms the key; any other input before HandsFreeKeyUp disarms it at the shared clearing
         // step below.
         handsFreeKeyArmed = t;
         LastTapRelease = null;
         return [];
      }
      if (input == InputKind.HandsFreeKeyUp)
      {
   if (handsFreeKeyArmed is null)
            return [];
      handsFreeKeyArmed = null;
LastTapRelease = null;
 if (!IsHandsFree)
    return [new Output(OutputKind.HandsFreeKey, t, KeyCancelReason.OtherKey)];
 IsHandsFree = false;
 return [new Output(OutputKind.Stop, t)];
    }

      handsFreeKeyArmed = null;
      if (input is InputKind.KeyDown or InputKind.ShiftKeyDown or InputKind.ChordDown)
      {
     // A real key edge makes any partial run of up probes stale. ProbeSawDown is cleared only on a
     // fresh press from Up, so repeated down events while the key is held keep it.
     ResetProbes();
         if (key == KeyState.Up) ProbeSawDown = false;
      }
      if (input is InputKind.KeyUp)
  {
         ResetProbes();
      ProbeSawDown = false;
      }
      return IsHandsFree ? HandsFree(input, t) : Normal(input, t);
   }

   private List<Output> Normal(InputKind input, double t)
   {
      switch (key)
  {
       case KeyState.Up:
        switch (input)
      {
       case InputKind.KeyDown:
            case InputKind.ShiftKeyDown:
        // The t >= last check keeps a timestamp earlier than the tap from counting as a double
        // tap.
        if (LastTapRelease is double last && t >= last && t - last <= DoubleTapWindow)
            {
            LastTapRelease = null;
             key = KeyState.Muted;
  return [new Output(OutputKind.DoubleTap, t)];
    }
        LastTapRelease = null;
          key = KeyState.Pressed;
        pressedSince = t;
    if (input == InputKind.ShiftKeyDown)
                   pressHeldShift = true;
               return [new Output(pressHeldShift ? OutputKind.ShiftPress : OutputKind.Press, t)];
 // A chord press is muted, so its release emits nothing.
 case InputKind.ChordDown:
      LastTapRelease = null;
       key = KeyState.Muted;
        return [];
          case InputKind.Escape:
   case InputKind.OtherKey:
    case InputKind.Click:
          case InputKind.OtherModifier:
case InputKind.ShiftUp:
        case InputKind.Sleep:
    LastTapRelease = null;
      return [];
         default:
         return [];
            }
      case KeyState.Pressed:
        switch (input)
            {
   case InputKind.KeyUp: return Release(t);
  case InputKind.Escape:
    case InputKind.OtherKey: return Cancel(KeyCancelReason.OtherKey, t);
     case InputKind.Click: return Cancel(KeyCancelReason.Click, t);
    case InputKind.OtherModifier:
       // For example, with a press at 5.0, a modifier at 5.6 cancels it, but one at 6.2 is
       // ignored.
       return t - pressedSince < CancelGrace
          ? Cancel(KeyCancelReason.OtherModifier, t) : [];
       case InputKind.ShiftUp:
       // If Shift was down when the press started, its later release is expected and does not
       // cancel.
       if (pressHeldShift)
    return [];
     return (t - pressedSince) < CancelGrace
         ? Cancel(KeyCancelReason.OtherModifier, t)
         : [];
      case InputKind.Sleep: return Cancel(KeyCancelReason.Watchdog, t);
          default: return [];
     }
    // Muted: only KeyUp leaves this state, and it does so silently.
    default:
       if (input == InputKind.KeyUp) key = KeyState.Up;
         return [];
   }
   }

   private List<Output> HandsFree(InputKind input, double t)
   {
      switch (input)
      {
   case InputKind.KeyDown:
  // A fresh press of the key stops hands-free mode and mutes the key, so that its own release is
  // swallowed.
  if (key != KeyState.Up) return [];
      IsHandsFree = false;
    LastTapRelease = null;
 key = KeyState.Muted;
   return [new Output(OutputKind.Stop, t)];
case InputKind.ShiftKeyDown:
          case InputKind.ChordDown:
          if (key == KeyState.Up) key = KeyState.Muted;
   return [];
case InputKind.KeyUp:
  key = KeyState.Up;
   return [];
         case InputKind.Escape:
        IsHandsFree = false;
    LastTapRelease = null;
  return [new Output(OutputKind.Escape, t)];
      default:
return [];
      }
   }

   private List<Output> Release(double t)
   {
      double hold = pressedSince;
      key = KeyState.Up;
      pressHeldShift = false;
      // The tap is measured from the press time, not the previous release.
      LastTapRelease = t - hold < TapMax ? t : null;
      return [new Output(OutputKind.Release, t)];
   }

   private List<Output> Cancel(KeyCancelReason reason, double t)
   {
      key = KeyState.Muted;
      pressHeldShift = false;
      LastTapRelease = null;
      return [new Output(OutputKind.Cancel, t, reason)];
   }

   private List<Output> CheckWatchdog(double t)
   {
      if (IsHandsFree || key != KeyState.Pressed) return [];
      if (t - pressedSince < Watchdog) return [];
      return Cancel(KeyCancelReason.Watchdog, t);
   }

   private List<Output> Probe(bool down, double t)
   {
      // The watchdog runs first, so a stuck press is cancelled even while probes keep arriving.
      var early = CheckWatchdog(t);
      if (early.Count > 0)
       return early;

      // Any down probe, or any probe while the key is Up, restarts the count of up probes.
      if (key == KeyState.Up || down)
      {
      ResetProbes();
         if (down && key != KeyState.Up)
            ProbeSawDown = true;
   return [];
    }

      // Up probes count only after a probe has seen the key down, so probing alone never invents a
      // release.
      if (!ProbeSawDown)
      {
      return [];
  }

    upProbes++;
   // For example, up probes at 3.0 and 3.1 after a press at 2.5 release the key at 3.0. Taking the
   // maximum with pressedSince keeps the release from falling before the press.
   double first = firstUpProbe ??= t;
      if (upProbes < ProbesToRelease || firstUpProbe is not double start)
       return [];
      ResetProbes();
      ProbeSawDown = false;
      if (key == KeyState.Pressed && !IsHandsFree)
         return Release(Math.Max(start, pressedSince));
      // A Muted key or a hands-free key is simply marked Up, with no output.
      key = KeyState.Up;
      return [];
   }

   private void ResetProbes()
   {
   upProbes = 0;
      firstUpProbe = null;
   }
}
