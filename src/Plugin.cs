/*
 * Reads the two schedule settings, stays inactive when No Breaks is present or the cutoff is
 * Vanilla, and otherwise installs the hooks and subscribes to the day-phase events. The Evening,
 * Night-hold and Night handlers each send idle workers back at the point where the chosen schedule
 * ends. Stop reverses both the settings and the hooks, and it runs after a failed install as well
 * as when the plugin is destroyed.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SuperFantasyKingdom;
using UnityEngine;
using Version = System.Version;

namespace WorkerShifts {
  internal enum ShiftCutoff {
    Vanilla,
    WorkUntilEvening,
    WorkUntilNight
  }

  internal enum HeldEveningPolicy {
    KeepWorking,
    StopOnHold
  }

  [BepInPlugin(Id, "Worker Shifts", "0.1.2")]
  [BepInDependency(NoBreaksId, BepInDependency.DependencyFlags.SoftDependency)]
  public sealed class Plugin : BaseUnityPlugin {
    internal const string Id = "calsatro.sfk.workershifts";
    internal const string NoBreaksId = "No_Breaks";
    private Harmony harmony;
    private void Awake() {
      // A version that cannot be parsed also counts as untested and gets the warning.
      string version = Application.version;
      if (!Version.TryParse(version, out Version value) ||
          value > new Version("0.8.071")) {
        Logger.LogWarning(
            $"Super Fantasy Kingdom {version} is untested for this mod. Last tested on 0.8.071. If you encounter an issue while playing with this mod, report it at https://issues.example/worker-shifts/issues");
      }

      (ShiftCutoff cutoff, HeldEveningPolicy heldEvening) = ReadSchedule(Config);
      // Settings are bound first, so the config entries still exist when the plugin stays
      // inactive.
      if (NoBreaksOwnsSchedule()) {
        Logger.LogWarning("No Breaks is installed. Worker Shifts is inactive for this launch. Disable No Breaks and restart to use Worker Shifts.");
        return;
      }

      // Vanilla needs no hooks, so nothing is patched and no events are subscribed.
      if (cutoff != ShiftCutoff.WorkUntilEvening && cutoff != ShiftCutoff.WorkUntilNight) {
        return;
      }

      // Created before the try block so that Stop can undo a partial install.
      harmony = new Harmony(Id);
      try {
        ShiftHooks.Install(harmony);
        WorkerClock.Cutoff = cutoff;
        WorkerClock.HeldEvening = heldEvening;
        DaytimeManager.OnEveningStart += OnEvening;
        // The hold handler is subscribed only when it could close the day; removing it in Stop is
        // harmless either way.
        if (ShiftSchedule.StopsOnHold(cutoff, heldEvening)) {
          DaytimeManager.OnNightHold += OnNightHold;
        }

        DaytimeManager.OnNightStart += OnNight;
        Logger.LogInfo($"Worker Shifts active with cutoff {cutoff} and held-Evening policy {heldEvening}.");
      }
      catch (System.Exception error) {
        // Cutoff is still at its default here, so a failed bind leaves the game on native hours.
        Stop();
        Logger.LogError($"Worker Shifts disabled because the native worker hooks could not bind. {error}");
      }
    }

    private static (ShiftCutoff, HeldEveningPolicy) ReadSchedule(ConfigFile config) {
      ShiftCutoff cutoff = config.Bind(
        "Schedule",
        "ShiftCutoff",
        ShiftSchedule.Default,
        "Vanilla stops at Sunset. WorkUntilEvening includes Sunset. WorkUntilNight includes Evening until native Night, subject to HeldEvening. Restart the game to apply changes.").Value;
      HeldEveningPolicy heldEvening = config.Bind(
        "Schedule",
        "HeldEvening",
        ShiftSchedule.DefaultHeldEvening,
        "Applies to WorkUntilNight only. KeepWorking continues until native Night. StopOnHold stops new work at the first native Night hold. Restart the game to apply changes.").Value;
      return (cutoff, heldEvening);
    }

    /// <summary>
    /// Checks both the loaded plugin list and Harmony patch ownership under that id.
    /// </summary>
    private static bool NoBreaksOwnsSchedule() {
      return Chainloader.PluginInfos.ContainsKey(NoBreaksId) ||
          Harmony.HasAnyPatches(NoBreaksId);
    }

    /// <summary>
    /// Clears the previous day's hold before Evening extension checks run again. With
    /// WorkUntilEvening the Evening phase is no longer extended, so the gated sweep is allowed.
    /// </summary>
    private void OnEvening(int day) {
      WorkerClock.ResetHold();
      if (WorkerClock.Cutoff == ShiftCutoff.WorkUntilEvening) {
        ReturnIdleWorkers(day);
      }
    }

    private void OnNightHold(int day) {
      if (WorkerClock.CloseAtHold(DaytimeManager.Instance, day)) {
        ReturnIdleWorkers(day);
      }
    }

    /// <summary>
    /// At Night no phase is extended, so the sweep goes ahead.
    /// </summary>
    private void OnNight(int day) {
      if (WorkerClock.Cutoff == ShiftCutoff.WorkUntilNight) {
        ReturnIdleWorkers(day);
      }
    }

    private void ReturnIdleWorkers(int day) {
      JobManager jobs = JobManager.Instance;
      // Challenges and games that are not running, are over or are unloading keep native
      // behaviour; errors from the sweep are logged, not passed on.
      if (jobs == null || !WorkerClock.CanExtend()) {
        return;
      }

      try {
        ShiftHooks.ReturnIdleWorkers(jobs, day);
      }
      catch (System.Exception error) {
        Logger.LogError($"The native idle-worker return did not complete. {error}");
      }
    }

    private void OnDestroy() {
      Stop();
    }

    private void Stop() {
      if (harmony == null) {
        return;
      }

      // Vanilla makes every Extends result false, so any code already rewritten falls back to the
      // native clock.
      WorkerClock.Cutoff = ShiftCutoff.Vanilla;
      WorkerClock.ResetHold();
      DaytimeManager.OnEveningStart -= OnEvening;
      DaytimeManager.OnNightHold -= OnNightHold;
      DaytimeManager.OnNightStart -= OnNight;
      harmony.UnpatchSelf();
      harmony = null;
    }
  }
}
