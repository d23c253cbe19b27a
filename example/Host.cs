// The host's part, which neither the game nor the mod loader is here to play: builds the stand-in
// world, loads the plug-in as the mod loader does and plays the game's day.
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Jobs;
using UnityEngine;
using Phase = SuperFantasyKingdom.DaytimeManager.DaytimePhase;

namespace WorkerShifts {
  /// <summary>
  /// Each manager's constructor stores itself in its type's static Instance, and field initializers
  /// run top to bottom, so the game code finds this Host's objects; a newer Host takes them over.
  /// </summary>
  internal sealed class Host {
    internal readonly DaytimeManager Clock = new DaytimeManager();
    internal readonly JobManager Jobs = new JobManager();
    internal readonly MainManager Run = new MainManager();
    internal readonly GameManager Game = new GameManager();
    internal readonly RaceManager Race = new RaceManager();
    internal readonly CityManager City = new CityManager();
    internal readonly Worker Plain = new Worker();
    internal readonly WorkerOutside Outside = new WorkerOutside();
    internal readonly WorkerSpecialist Specialist = new WorkerSpecialist();
    internal readonly King King = new King();
    /// <summary>
    /// This worker is not in Jobs.Workers, so Play never clears its job and no sweep reaches it; it
    /// is only read for its pace.
    /// </summary>
    internal readonly Worker ChurchWorker = new Worker { Job = new JobChurch() };
    internal readonly JobVein Vein = new JobVein { Vein = new Vector2(4, 2) };
    internal readonly BuildingDemand Demand = new BuildingDemand();
    internal readonly BuildingGeneratingg Generator = new BuildingGeneratingg();
    internal readonly BuildingGeneratingNature Nature = new BuildingGeneratingNature();
    internal readonly BuildingGeneratingElves Elves = new BuildingGeneratingElves();
    internal readonly BuildingLaboratory Laboratory = new BuildingLaboratory();
    /// <summary>
    /// One enumerator serves the whole run, and each Play advances it once, so the specialist's
    /// endless loop makes one pass per step. Its body first runs at the first MoveNext, which comes
    /// after Load.
    /// </summary>
    private readonly IEnumerator specialistWork;
    private Plugin plugin;

    internal Host(string version = "0.8.071", bool noBreaks = false, bool fairies = false, bool challenge = false) {
      Application.version = version;
      // Plug-in registrations are static, so entries left by an earlier Host in the same process
      // are dropped first.
      Chainloader.PluginInfos.Clear();
      if (noBreaks) {
        Chainloader.PluginInfos[Plugin.NoBreaksId] = new PluginInfo();
      }

      if (fairies) {
        Race.Race = Races.Fairies;
        City.Church = new Building();
      }

      Run.Challenge = challenge;
      // Only these three are handed jobs by CheckAllJobsInternal and swept home; King and
      // ChurchWorker take part in neither.
      Jobs.Workers.AddRange(new Worker[] { Plain, Outside, Specialist });
      specialistWork = Specialist.CheckForWork();
    }

    /// <summary>
    /// As the mod loader does: registers the plug-in, then adds it to a game object, which runs its
    /// Awake.
    /// </summary>
    internal void Load() {
      Chainloader.PluginInfos[Plugin.Id] = new PluginInfo();
      plugin = new GameObject().AddComponent<Plugin>();
    }

    internal void Unload() {
      UnityEngine.Object.Destroy(plugin);
      Console.WriteLine("Plug-in destroyed.");
    }

    /// <summary>
    /// The step's label is the phase name. MoveTo starts a new day when the phase does not move
    /// forward, so Night followed by Day is counted as day 2.
    /// </summary>
    internal void Play(Phase phase) => Play(phase.ToString(), () => Clock.MoveTo(phase));

    /// <summary>
    /// A job lasts one step, so the workers are idle when the step's sweeps run. Then everyone acts
    /// once and the step's line is printed.
    /// </summary>
    internal void Play(string step, Action move) {
      // Without this, each worker would keep the last step's job, and the sweeps, which pick only
      // workers whose Job is null, would pass everyone by.
      Jobs.Workers.ForEach(worker => worker.Job = null);
      move?.Invoke();
      Jobs.CheckAllJobsInternal();
      specialistWork.MoveNext();
      Demand.Update();
      foreach (BuildingGeneratingg generator in new[] { Generator, Nature, Elves, Laboratory }) {
        generator.Update();
      }

      Elves.CheckForSpendingFaith();
      Console.WriteLine(
          $"{step} (day {Clock.CurrentDay()}, {Clock.GetDaytimePhase()}): work time {Clock.IsWorkTime()}; " +
          $"worker {Describe(Plain)}, outside {Describe(Outside)}, specialist {Describe(Specialist)}; " +
          $"pace worker {Plain.GetMoveSpeed()}, church worker {ChurchWorker.GetMoveSpeed()}, King {King.GetMoveSpeed()}; " +
          $"output plain {Generator.Output}, Nature {Nature.Output}, Elves {Elves.Output}, Laboratory {Laboratory.Output}; " +
          $"demand {Demand.Demanded}; faith spent {Elves.FaithSpent}; vein target {Vein.GetTarget(new Vector2(0, 0))}");
    }

    private static string Describe(Worker worker) {
      // A job wins over Home. Home is never cleared here, so a worker swept on an earlier step
      // still reads as home, with that sweep's label.
      return worker.Job != null ? "at work" : worker.Home != null ? $"home (sweep of {worker.Home})" : "idle";
    }

    private static void Main(string[] args) {
      // When --version is given, the argument after it is taken as the version, so that argument
      // must be present.
      int version = Array.IndexOf(args, "--version");
      Host host = new Host(
          version >= 0 ? args[version + 1] : "0.8.071",
          args.Contains("--no-breaks"),
          args.Contains("--fairies"),
          args.Contains("--challenge"));
      host.Load();
      host.Play("Day", null);
      host.Play(Phase.Sunset);
      host.Play(Phase.Evening);
      // HoldNight fires its event only in Evening; the phase stays Evening, so both holds fire on
      // day 1.
      host.Play("Night hold", host.Clock.HoldNight);
      host.Play("Second night hold", host.Clock.HoldNight);
      // Night stays on day 1, Day begins day 2, and then come Sunset and Evening of day 2.
      foreach (Phase phase in new[] { Phase.Night, Phase.Day, Phase.Sunset, Phase.Evening }) {
        host.Play(phase);
      }

      host.Unload();
      // After Unload, Sunset follows Evening and so opens day 3, which is played without the
      // plug-in.
      host.Play(Phase.Sunset);
    }
  }
}
