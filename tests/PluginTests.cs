/*
 * Drives the plug-in through Host. Each test may write a config with ShiftCutoff and HeldEvening,
 * then builds a Host, loads the plug-in and plays phases. It then checks the workers' Job and
 * Home, the warnings and errors captured from the console, and whether Harmony still holds patches
 * under Plugin.Id. Start stores the Host it loads so that Dispose can unload it, so each test
 * calls it once. PatchReached puts a second IsWorkTime call into Worker.Reached, either before or
 * alongside the plug-in's own work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using SuperFantasyKingdom;
using Xunit;
using Phase = SuperFantasyKingdom.DaytimeManager.DaytimePhase;

namespace WorkerShifts {
  /// <summary>
  /// Harmony patches and the game's managers are process-wide, so these tests share one class and
  /// run one at a time.
  /// </summary>
  public sealed class PluginTests : IDisposable {
    /// <summary>
    /// The path is relative to the working directory; the first test reads the file the plug-in
    /// writes there.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/" + Plugin.Id + ".cfg";
    private const string OtherId = "tests.other";
    /// <summary>
    /// Everything printed to the console lands here, including the plug-in's log lines that the
    /// tests search for.
    /// </summary>
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private Host host;

    public PluginTests() {
      Console.SetOut(log);
      // With no leftover file, Start(null) leaves the plug-in to write its defaults.
      if (File.Exists(ConfigPath)) {
        File.Delete(ConfigPath);
      }
    }

    public void Dispose() {
      // The host is still null if a test failed before Start. The rival and other IDs are
      // unpatched here because the plug-in's unload does not touch them.
      host?.Unload();
      foreach (string id in new[] { Plugin.NoBreaksId, OtherId }) {
        new Harmony(id).UnpatchAll(id);
      }

      Console.SetOut(console);
    }

    /// <summary>
    /// A null cutoff writes no file. The world argument lets a test pass a Host built with a
    /// different version or different flags.
    /// </summary>
    private Host Start(string cutoff, string heldEvening = "KeepWorking", Host world = null) {
      if (cutoff != null) {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, $"[Schedule]\nShiftCutoff = {cutoff}\nHeldEvening = {heldEvening}\n");
      }

      host = world ?? new Host();
      host.Load();
      return host;
    }

    /// <summary>
    /// Another mod's transpiler that adds a second work-clock call.
    /// </summary>
    private static IEnumerable<CodeInstruction> AddClock(IEnumerable<CodeInstruction> code) {
      // Loads Instance, calls IsWorkTime and pops the result ahead of the untouched original code,
      // so the method gains a clock call without any change to what it returns.
      return new[] {
        new CodeInstruction(OpCodes.Ldsfld, AccessTools.Field(typeof(DaytimeManager), "Instance")),
        new CodeInstruction(OpCodes.Callvirt, AccessTools.Method(typeof(DaytimeManager), "IsWorkTime")),
        new CodeInstruction(OpCodes.Pop)
      }.Concat(code);
    }

    /// <summary>
    /// Patching under NoBreaksId gives the rival a patch without a plug-in registration; OtherId is
    /// an unrelated mod.
    /// </summary>
    private static void PatchReached(string id) {
      new Harmony(id).Patch(
          AccessTools.Method(typeof(Worker), "Reached"),
          transpiler: new HarmonyMethod(typeof(PluginTests), nameof(AddClock)));
    }

    [Fact]
    public void DefaultScheduleIsWrittenAndKeepsWorkersOutUntilNight() {
      Host world = Start(null);
      string config = File.ReadAllText(ConfigPath);
      Assert.Contains("ShiftCutoff = WorkUntilNight", config);
      Assert.Contains("HeldEvening = KeepWorking", config);
      world.Play(Phase.Sunset);
      Assert.NotNull(world.Plain.Job);
      Assert.Null(world.Plain.Home);
      world.Play(Phase.Evening);
      Assert.NotNull(world.Specialist.Job);
      world.Play(Phase.Night);
      Assert.Null(world.Outside.Job);
      // The sweep's label shows that Outside was sent home at Night rather than at Sunset.
      Assert.Equal("day 1 Night", world.Outside.Home);
    }

    [Fact]
    public void WorkUntilEveningSkipsTheSunsetSweepAndSendsWorkersHomeAtEvening() {
      Host world = Start("WorkUntilEvening");
      world.Play(Phase.Sunset);
      Assert.NotNull(world.Plain.Job);
      Assert.Null(world.Plain.Home);
      world.Play(Phase.Evening);
      Assert.Null(world.Plain.Job);
      Assert.Equal("day 1 Evening", world.Plain.Home);
    }

    [Fact]
    public void StopOnHoldClosesEveningOncePerDay() {
      Host world = Start("WorkUntilNight", "StopOnHold");
      world.Play(Phase.Evening);
      Assert.NotNull(world.Plain.Job);
      world.Play("hold", world.Clock.HoldNight);
      Assert.Null(world.Plain.Job);
      Assert.Equal("day 1 Evening", world.Plain.Home);
      // Home is reset so that a second sweep on the same day would show.
      world.Plain.Home = null;
      world.Play("second hold", world.Clock.HoldNight);
      Assert.Null(world.Plain.Job);
      Assert.Null(world.Plain.Home);
      world.Play(Phase.Night);
      // Evening after Night opens day 2, where the hold limit counts afresh and jobs are handed
      // out again.
      world.Play(Phase.Evening);
      Assert.NotNull(world.Plain.Job);
    }

    [Theory]
    [InlineData("Vanilla")]
    [InlineData("7")]
    public void VanillaOrUndefinedCutoffPatchesNothing(string cutoff) {
      Host world = Start(cutoff);
      Assert.False(Harmony.HasAnyPatches(Plugin.Id));
      world.Play(Phase.Sunset);
      Assert.Null(world.Plain.Job);
      Assert.Equal("day 1 Sunset", world.Plain.Home);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RivalScheduleModLeavesThePluginInactive(bool registered) {
      // Both ways count as installed: registered only through PluginInfos, or present only as a
      // Harmony patch.
      if (!registered) {
        PatchReached(Plugin.NoBreaksId);
      }

      Start("WorkUntilNight", world: new Host(noBreaks: registered));
      Assert.Contains("[Warning:Worker Shifts] No Breaks is installed.", log.ToString());
      Assert.False(Harmony.HasAnyPatches(Plugin.Id));
    }

    [Theory]
    [InlineData("0.8.072", true)]
    [InlineData("next", true)]
    [InlineData("0.8.071", false)]
    public void UntestedGameVersionWarns(string version, bool warns) {
      Start("WorkUntilNight", world: new Host(version));
      Assert.Equal(warns, log.ToString().Contains($"[Warning:Worker Shifts] Super Fantasy Kingdom {version} is untested"));
    }

    [Fact]
    public void UnloadRestoresNativeHours() {
      Host world = Start("WorkUntilNight");
      world.Play(Phase.Sunset);
      Assert.NotNull(world.Plain.Job);
      world.Unload();
      Assert.False(Harmony.HasAnyPatches(Plugin.Id));
      world.Play(Phase.Sunset);
      Assert.Null(world.Plain.Job);
      // The second Sunset does not move the phase forward, so it opens day 2 and the native sweep
      // labels it.
      Assert.Equal("day 2 Sunset", world.Plain.Home);
      world.Play(Phase.Night);
      // JobManager subscribes only to the sunset event, so without the plug-in Night sends no one
      // home.
      Assert.Equal("day 2 Sunset", world.Plain.Home);
    }

    [Fact]
    public void FairiesChurchKeepsTheSunsetSweepAndWithholdsJobsFromAbleWorkers() {
      Host world = Start("WorkUntilNight", world: new Host(fairies: true));
      // Outside can no longer work, yet it is expected to keep a job while Plain is swept.
      world.Outside.Tired = true;
      world.Play(Phase.Sunset);
      Assert.Null(world.Plain.Job);
      Assert.Equal("day 1 Sunset", world.Plain.Home);
      Assert.NotNull(world.Outside.Job);
    }

    [Fact]
    public void KingAndChurchWorkersKeepNativePaceAndOnlyWorkingGeneratorsProduce() {
      Host world = Start("WorkUntilNight");
      world.Play(Phase.Sunset);
      Assert.Equal(2f, world.Plain.GetMoveSpeed());
      Assert.Equal(1f, world.King.GetMoveSpeed());
      Assert.Equal(1f, world.ChurchWorker.GetMoveSpeed());
      // The plain BuildingGeneratingg stays at 0 while the three subclasses each produce once at
      // sunset.
      Assert.Equal(new[] { 0, 1, 1, 1 }, new[] { world.Generator, world.Nature, world.Elves, world.Laboratory }.Select(building => building.Output));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void ChallengeOrStoppedGameKeepsNativeHours(int state) {
      Host world = Start("WorkUntilNight");
      Action[] states = {
        () => world.Run.Challenge = true,
        () => world.Game.Running = false,
        () => world.Game.Over = true,
        () => world.Game.Unloading = true
      };
      // Any one of the four states on its own must bring back the native sunset sweep.
      states[state]();
      world.Play(Phase.Sunset);
      Assert.Null(world.Plain.Job);
      Assert.Equal("day 1 Sunset", world.Plain.Home);
    }

    [Fact]
    public void SiteWithTwoClockCallsLeavesNoPatch() {
      // The second clock call is already in Reached when the plug-in loads, and the plug-in must
      // then back out of every patch it made.
      PatchReached(OtherId);
      Start("WorkUntilNight");
      Assert.Contains("[Error:Worker Shifts] Worker Shifts disabled because the native worker hooks could not bind.", log.ToString());
      Assert.False(Harmony.HasAnyPatches(Plugin.Id));
    }
  }
}
