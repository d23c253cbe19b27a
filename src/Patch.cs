/*
 * Swaps the game's single day-time work check inside selected job, worker and building methods for
 * schedule-aware checks, and decides when the game's own sunset job sweep may run. Install first
 * records, for each target method, the replacement check and whether that check also needs the
 * worker or building. It then patches each target with ReplaceClock, which reads that record while
 * Harmony rewrites the method body. The sunset prefix and ReturnIdleWorkers share one method
 * handle, so idle workers are sent back through the same gated sweep.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Jobs;
using UnityEngine;

namespace WorkerShifts {
  internal static class ShiftHooks {
    /// <summary>
    /// Instance method on DaytimeManager returning bool; each patched body must call it exactly
    /// once.
    /// </summary>
    private static readonly MethodInfo NativeClock = Method(
        typeof(DaytimeManager), nameof(DaytimeManager.IsWorkTime), typeof(bool));
    private static readonly MethodInfo SunsetSweep = Method(
        typeof(JobManager), "OnSunsetStart", typeof(void), typeof(int));
    /// <summary>
    /// Keyed by the patched method that Harmony passes to ReplaceClock as original; the flag tells
    /// whether a second argument must be loaded.
    /// </summary>
    private static readonly Dictionary<MethodBase, (MethodInfo, bool)> Replacements =
        new Dictionary<MethodBase, (MethodInfo, bool)>();

    /// <summary>
    /// Must run before any replacement can be called, since the static schedule settings alone
    /// change nothing until the method bodies are rewritten.
    /// </summary>
    internal static void Install(Harmony harmony) {
      (MethodBase source, string replacement, bool takesSecondArgument)[] sites = {
        (Method(typeof(JobManager), "CheckAllJobsInternal", typeof(bool)), nameof(WorkerClock.IsOpen), false),
        (Method(typeof(JobManager), "GetNewJob", typeof(Job), typeof(Worker), typeof(Job)),
            nameof(WorkerClock.IsOpenForAssignment), true),
        (Method(typeof(Worker), "FindNewJob", typeof(void)), nameof(WorkerClock.IsOpen), false),
        (Method(typeof(Worker), "GetMoveSpeed", typeof(float)), nameof(WorkerClock.UsesWorkingPace), true),
        (Method(typeof(Worker), "Reached", typeof(bool)), nameof(WorkerClock.UsesWorkingPace), true),
        (Method(typeof(WorkerOutside), "FindNewJob", typeof(void)), nameof(WorkerClock.IsOpen), false),
        (Method(typeof(WorkerSpecialist), "FindNewJob", typeof(void)), nameof(WorkerClock.IsOpen), false),
        (AccessTools.EnumeratorMoveNext(Method(typeof(WorkerSpecialist), "CheckForWork", typeof(System.Collections.IEnumerator))), nameof(WorkerClock.IsOpen), false),
        (Method(typeof(JobVein), "GetTarget", typeof(Vector2), typeof(Vector2)), nameof(WorkerClock.IsOpen), false),
        (Method(typeof(BuildingDemand), "Update", typeof(void)), nameof(WorkerClock.IsOpen), false),
        (Method(typeof(BuildingDemand), "Demand", typeof(void), typeof(int)), nameof(WorkerClock.IsOpen), false),
        (Method(typeof(BuildingGeneratingg), "Update", typeof(void)), nameof(WorkerClock.IsOpenForGenerator), true),
        (Method(typeof(BuildingGeneratingElves), "CheckForSpendingFaith", typeof(void)), nameof(WorkerClock.IsOpen), false)
      };
      foreach ((MethodBase source, string replacement, bool takesSecondArgument) in sites) {
        // Only the enumerator lookup can yield null here, because Method throws for every other
        // missing target.
        if (source == null) {
          throw new System.MissingMethodException("WorkerSpecialist.CheckForWork.MoveNext");
        }

        // Filled for all sites before the first Patch call, because Harmony runs the transpiler
        // during Patch and the transpiler looks up this table.
        Replacements[source] = (AccessTools.DeclaredMethod(typeof(WorkerClock), replacement), takesSecondArgument);
      }

      foreach ((MethodBase source, string _, bool _) in sites) {
        harmony.Patch(
            source,
            transpiler: new HarmonyMethod(typeof(ShiftHooks), nameof(ReplaceClock)));
      }

      harmony.Patch(
          SunsetSweep,
          prefix: new HarmonyMethod(typeof(ShiftHooks), nameof(BeforeSunsetSweep)));
    }

    /// <summary>
    /// Throws unless exactly one native clock call is found, so a changed game method fails binding
    /// instead of being patched at the wrong call.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceClock(
        IEnumerable<CodeInstruction> instructions,
        MethodBase original) {
      List<CodeInstruction> codes = instructions.ToList();
      List<CodeInstruction> clocks = codes.FindAll(instruction => instruction.Calls(NativeClock));
      if (clocks.Count != 1) {
        throw new System.InvalidOperationException($"Expected one native work clock in {original.DeclaringType}.{original.Name}.");
      }

      CodeInstruction clock = clocks[0];
      (MethodInfo replacement, bool takesSecondArgument) = Replacements[original];
      // The DaytimeManager instance is already on the stack. Turning the call into a load and
      // adding a call after it gives replacement(clock, second). In GetNewJob, argument 1 is the
      // Worker parameter; in the Worker and building methods, argument 0 is the instance itself.
      if (takesSecondArgument) {
        OpCode loadSecondArgument = original.DeclaringType == typeof(JobManager)
            ? OpCodes.Ldarg_1
            : OpCodes.Ldarg_0;
        // The index is read before the clock instruction is changed, and that instruction is
        // changed in place rather than replaced, so any labels attached to it stay where they
        // were.
        codes.Insert(codes.IndexOf(clock) + 1, new CodeInstruction(OpCodes.Call, replacement));
        clock.opcode = loadSecondArgument;
        clock.operand = null;
      }
      else {
        // The static one-argument replacement takes the waiting clock instance as its parameter.
        clock.opcode = OpCodes.Call;
        clock.operand = replacement;
      }

      return codes;
    }

    /// <summary>
    /// Returning false skips the native sweep while hours are extended, unless Fairies have a
    /// church. At Night the phase maps to Other and Extends is false, so the sweep runs. The same
    /// happens once a Night hold has closed the day.
    /// </summary>
    private static bool BeforeSunsetSweep() {
      DaytimeManager clock = DaytimeManager.Instance;
      return clock == null || !WorkerClock.Extends(clock) || WorkerClock.ChurchAtSunset();
    }

    /// <summary>
    /// The Invoke call also goes through the prefix above, so callers must first make Extends
    /// false, for example by closing at the hold or by reaching a phase that is not extended.
    /// </summary>
    internal static void ReturnIdleWorkers(JobManager jobs, int day) {
      SunsetSweep.Invoke(jobs, new object[] { day });
    }

    /// <summary>
    /// Rejects static methods and return-type mismatches as well as absent ones, so every handle
    /// above is an instance method with the expected signature.
    /// </summary>
    private static MethodInfo Method(System.Type type, string name, System.Type result, params System.Type[] parameters) {
      MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters);
      if (method == null || method.IsStatic || method.ReturnType != result) {
        throw new System.MissingMethodException(type.FullName, name);
      }

      return method;
    }
  }
}
