// Stand-in for the game: only the types and members that the plug-in names. Each method that the
// plug-in patches does its plain work behind one call of DaytimeManager.Instance.IsWorkTime().
using System;
using System.Collections;
using System.Collections.Generic;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Jobs;
using UnityEngine;

namespace SuperFantasyKingdom {
  public sealed class DaytimeManager {
    public enum DaytimePhase { Day, Sunset, Evening, Night }

    public static DaytimeManager Instance;
    public static event Action<int> OnSunsetStart;
    public static event Action<int> OnEveningStart;
    public static event Action<int> OnNightHold;
    public static event Action<int> OnNightStart;
    private DaytimePhase phase;
    private int day = 1;

    public DaytimeManager() {
      Instance = this;
    }

    public bool IsWorkTime() => phase == DaytimePhase.Day;
    public bool IsSunset() => phase == DaytimePhase.Sunset;
    public bool IsEvening() => phase == DaytimePhase.Evening;
    public int CurrentDay() => day;
    public DaytimePhase GetDaytimePhase() => phase;

    /// <summary>
    /// Moving to the same or an earlier phase starts the next day.
    /// </summary>
    public void MoveTo(DaytimePhase next) {
      if (next <= phase) {
        day++;
      }

      phase = next;
      Action<int> start = next == DaytimePhase.Sunset ? OnSunsetStart
          : next == DaytimePhase.Evening ? OnEveningStart
          : next == DaytimePhase.Night ? OnNightStart : null;
      start?.Invoke(day);
    }

    public void HoldNight() {
      if (phase == DaytimePhase.Evening) {
        OnNightHold?.Invoke(day);
      }
    }
  }

  public sealed class JobManager {
    public static JobManager Instance;
    public readonly List<Worker> Workers = new List<Worker>();

    public JobManager() {
      Instance = this;
      DaytimeManager.OnSunsetStart += OnSunsetStart;
    }

    public bool CheckAllJobsInternal() {
      if (!DaytimeManager.Instance.IsWorkTime()) {
        return false;
      }

      Workers.FindAll(worker => worker.Job == null).ForEach(worker => worker.FindNewJob());
      return true;
    }

    public Job GetNewJob(Worker worker, Job current) {
      return DaytimeManager.Instance.IsWorkTime() ? new Job() : current;
    }

    /// <summary>
    /// The native sweep: idle workers go home.
    /// </summary>
    private void OnSunsetStart(int day) {
      foreach (Worker worker in Workers.FindAll(worker => worker.Job == null)) {
        worker.Home = $"day {day} {DaytimeManager.Instance.GetDaytimePhase()}";
      }
    }
  }

  public class Worker {
    public Job Job;
    /// <summary>
    /// When the last sweep sent this worker home.
    /// </summary>
    public string Home;
    public bool Tired;

    public virtual void FindNewJob() {
      if (DaytimeManager.Instance.IsWorkTime()) {
        Job = JobManager.Instance.GetNewJob(this, Job);
      }
    }

    public float GetMoveSpeed() => DaytimeManager.Instance.IsWorkTime() ? 2f : 1f;
    /// <summary>
    /// On arrival the worker starts its work, or turns home.
    /// </summary>
    public bool Reached() => DaytimeManager.Instance.IsWorkTime();
    public bool CanWork() => !Tired;
    public Job GetJob() => Job;
  }

  public sealed class WorkerOutside : Worker {
    public override void FindNewJob() {
      if (DaytimeManager.Instance.IsWorkTime()) {
        base.FindNewJob();
      }
    }
  }

  public sealed class WorkerSpecialist : Worker {
    public override void FindNewJob() {
      if (DaytimeManager.Instance.IsWorkTime()) {
        base.FindNewJob();
      }
    }

    public IEnumerator CheckForWork() {
      while (true) {
        if (DaytimeManager.Instance.IsWorkTime()) {
          FindNewJob();
        }

        yield return null;
      }
    }
  }

  public sealed class King : Worker { }

  public sealed class JobChurch : Job { }

  public class BuildingGeneratingg : Building {
    public int Output;

    public void Update() {
      if (DaytimeManager.Instance.IsWorkTime()) {
        Output++;
      }
    }
  }

  public sealed class BuildingGeneratingNature : BuildingGeneratingg { }

  public sealed class BuildingGeneratingElves : BuildingGeneratingg {
    public int FaithSpent;

    public void CheckForSpendingFaith() {
      if (DaytimeManager.Instance.IsWorkTime()) {
        FaithSpent++;
      }
    }
  }

  public sealed class BuildingLaboratory : BuildingGeneratingg { }

  public sealed class MainManager {
    public static MainManager Instance;
    public bool Challenge;

    public MainManager() {
      Instance = this;
    }

    public bool IsChallenge() => Challenge;
  }

  public sealed class GameManager {
    public static GameManager Instance;
    public bool Running = true;
    public bool Over;
    public bool Unloading;

    public GameManager() {
      Instance = this;
    }

    public bool IsGameRunning() => Running;
    public bool IsGameOver() => Over;
    public bool IsUnloading() => Unloading;
  }

  public enum Races { Humans, Fairies }

  public sealed class RaceManager {
    public static RaceManager Instance;
    public Races Race;

    public RaceManager() {
      Instance = this;
    }

    public Races GetRace() => Race;
  }

  public sealed class CityManager {
    public static CityManager Instance;
    public Building Church;

    public CityManager() {
      Instance = this;
    }

    public Building GetChurch() => Church;
  }
}

namespace SuperFantasyKingdom.Buildings {
  public class Building { }

  public sealed class BuildingDemand : Building {
    public int Demanded;

    public void Update() {
      if (DaytimeManager.Instance.IsWorkTime()) {
        Demand(1);
      }
    }

    public void Demand(int amount) {
      if (DaytimeManager.Instance.IsWorkTime()) {
        Demanded += amount;
      }
    }
  }
}

namespace SuperFantasyKingdom.Jobs {
  public class Job { }

  public sealed class JobVein : Job {
    public Vector2 Vein;

    /// <summary>
    /// Workers head for the vein while they work, and stay where they are otherwise.
    /// </summary>
    public Vector2 GetTarget(Vector2 from) => DaytimeManager.Instance.IsWorkTime() ? Vein : from;
  }
}
