/*
 * Works out whether work continues past the native hours from the cutoff setting, the current day
 * phase and a per-day Night-hold closure. ShiftSchedule holds the pure rules, and WorkerClock
 * applies them to live game state through the checks that the rewritten game methods call.
 * CloseAtHold and ResetHold maintain the hold state that Extends reads.
 */
using SuperFantasyKingdom;

namespace WorkerShifts {
  internal static class ShiftSchedule {
    internal const ShiftCutoff Default = ShiftCutoff.WorkUntilNight;
    internal const HeldEveningPolicy DefaultHeldEvening = HeldEveningPolicy.KeepWorking;

    internal static bool StopsOnHold(ShiftCutoff cutoff, HeldEveningPolicy policy) {
      return cutoff == ShiftCutoff.WorkUntilNight &&
          policy == HeldEveningPolicy.StopOnHold;
    }

    /// <summary>
    /// Sunset is extended by both extended cutoffs; Evening is extended only by WorkUntilNight, and
    /// only until a hold has closed it. For example, WorkUntilEvening at Evening gives false.
    /// </summary>
    internal static bool Extends(ShiftCutoff cutoff, ShiftPhase phase, bool closedAtHold) {
      return (phase == ShiftPhase.Sunset &&
          (cutoff == ShiftCutoff.WorkUntilEvening || cutoff == ShiftCutoff.WorkUntilNight)) ||
          (phase == ShiftPhase.Evening && cutoff == ShiftCutoff.WorkUntilNight && !closedAtHold);
    }
  }

  internal enum ShiftPhase { Other, Sunset, Evening }

  internal static class WorkerClock {
    /// <summary>
    /// The clock and day that were closed at a Night hold; ResetHold clears only the clock, which
    /// is enough to make IsClosedAtHold false.
    /// </summary>
    private static DaytimeManager heldClock;
    private static int heldDay;

    internal static ShiftCutoff Cutoff { get; set; }
    internal static HeldEveningPolicy HeldEvening { get; set; }

    /// <summary>
    /// Returns true at most once per clock and day, because a second hold on the same day finds
    /// IsClosedAtHold true. The caller uses that true result to trigger the sweep.
    /// </summary>
    internal static bool CloseAtHold(DaytimeManager clock, int day) {
      if (!ShiftSchedule.StopsOnHold(Cutoff, HeldEvening) || clock == null || !clock.IsEvening() ||
          clock.CurrentDay() != day || IsClosedAtHold(clock) || !CanExtend()) {
        return false;
      }

      heldClock = clock;
      heldDay = day;
      return true;
    }

    internal static void ResetHold() {
      heldClock = null;
    }

    private static bool IsClosedAtHold(DaytimeManager clock) {
      return ReferenceEquals(clock, heldClock) && clock.CurrentDay() == heldDay;
    }

    internal static bool CanExtend() {
      MainManager main = MainManager.Instance;
      GameManager game = GameManager.Instance;
      return main != null && !main.IsChallenge() && game != null &&
          game.IsGameRunning() && !game.IsGameOver() && !game.IsUnloading();
    }

    internal static bool ChurchAtSunset() {
      return RaceManager.Instance != null && RaceManager.Instance.GetRace() == Races.Fairies &&
          CityManager.Instance != null && CityManager.Instance.GetChurch() != null;
    }

    /// <summary>
    /// Replaces a lone IsWorkTime call; native work time always counts as open.
    /// </summary>
    internal static bool IsOpen(DaytimeManager clock) {
      return clock.IsWorkTime() || Extends(clock);
    }

    /// <summary>
    /// During an extended Sunset, a worker that can work is not offered new jobs when Fairies have
    /// a church.
    /// </summary>
    internal static bool IsOpenForAssignment(DaytimeManager clock, Worker worker) {
      return clock.IsWorkTime() ||
          (Extends(clock) && !(clock.IsSunset() && worker.CanWork() && ChurchAtSunset()));
    }

    /// <summary>
    /// The King, and workers whose job is a church job, keep the native pace outside work time.
    /// </summary>
    internal static bool UsesWorkingPace(DaytimeManager clock, Worker worker) {
      return clock.IsWorkTime() ||
          (!(worker is King) && !(worker.GetJob() is JobChurch) && Extends(clock));
    }

    /// <summary>
    /// Only nature, elf and laboratory generators run during extended hours.
    /// </summary>
    internal static bool IsOpenForGenerator(DaytimeManager clock, BuildingGeneratingg building) {
      return clock.IsWorkTime() ||
          ((building is BuildingGeneratingNature || building is BuildingGeneratingElves ||
          building is BuildingLaboratory) && Extends(clock));
    }

    internal static bool Extends(DaytimeManager clock) {
      // CanExtend is checked on every call, so extension stops as soon as the game leaves a normal
      // running state.
      return ShiftSchedule.Extends(Cutoff, GetPhase(clock), IsClosedAtHold(clock)) && CanExtend();
    }

    private static ShiftPhase GetPhase(DaytimeManager clock) {
      switch (clock.GetDaytimePhase()) {
        case DaytimeManager.DaytimePhase.Sunset:
          return ShiftPhase.Sunset;
        case DaytimeManager.DaytimePhase.Evening:
          return ShiftPhase.Evening;
        default:
          return ShiftPhase.Other;
      }
    }
  }
}
