// Stand-in for the BepInEx 5 mod loader: the plug-in attributes, the plug-in base with its
// console log and config file, and the registry of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute {
    public BepInPlugin(string guid, string name, string version) {
      GUID = guid;
      Name = name;
    }

    public string GUID { get; }
    public string Name { get; }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class BepInDependency : Attribute {
    public enum DependencyFlags { SoftDependency = 2 }

    public BepInDependency(string guid, DependencyFlags flags) { }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() {
      BepInPlugin plugin = GetType().GetCustomAttribute<BepInPlugin>();
      Logger = new ManualLogSource(plugin.Name);
      // Relative, so the file lies under the game's working folder.
      Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    protected ConfigFile Config { get; }
  }

  public sealed class PluginInfo { }
}

namespace BepInEx.Bootstrap {
  public static class Chainloader {
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
  }
}

namespace BepInEx.Logging {
  public sealed class ManualLogSource {
    private readonly string name;

    public ManualLogSource(string name) {
      this.name = name;
    }

    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);

    private void Log(string level, object data) {
      Console.WriteLine($"[{level}:{name}] {data}");
    }
  }
}

namespace BepInEx.Configuration {
  public sealed class ConfigFile {
    private readonly string path;

    public ConfigFile(string path) {
      this.path = path;
    }

    /// <summary>
    /// Reads `Key = Value` under `[Section]`, an enum by its name or number. A missing key is
    /// written with its description and default, so the user can edit it.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) where T : struct, Enum {
      List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
      int end = lines.IndexOf($"[{section}]");
      if (end < 0) {
        lines.Add($"[{section}]");
        end = lines.Count - 1;
      }

      for (end++; end < lines.Count && !lines[end].StartsWith("["); end++) {
        string[] pair = lines[end].Split('=', 2);
        if (pair.Length == 2 && pair[0].Trim() == key) {
          return new ConfigEntry<T>(Enum.TryParse(pair[1].Trim(), out T value) ? value : defaultValue);
        }
      }

      lines.InsertRange(end, new[] {
        $"## {description}",
        $"# Acceptable values: {string.Join(", ", Enum.GetNames<T>())}",
        $"{key} = {defaultValue}",
        ""
      });
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      File.WriteAllLines(path, lines);
      return new ConfigEntry<T>(defaultValue);
    }
  }

  public sealed class ConfigEntry<T> {
    public ConfigEntry(T value) {
      Value = value;
    }

    public T Value { get; }
  }
}
