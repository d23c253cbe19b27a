// Stand-in for the Unity engine: the game's version, Vector2, and a game object that runs a
// component's private Awake when it is added and its OnDestroy when it is destroyed.
using System.Reflection;

namespace UnityEngine {
  public static class Application {
    public static string version = "0.8.071";
  }

  public struct Vector2 {
    public float x;
    public float y;

    public Vector2(float x, float y) {
      this.x = x;
      this.y = y;
    }

    public override string ToString() => $"({x}, {y})";
  }

  public class Object {
    public static void Destroy(Object target) {
      Send(target, "OnDestroy");
    }

    protected static void Send(Object target, string message) {
      target.GetType()
          .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
          ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
  }

  public class MonoBehaviour : Object { }

  public sealed class GameObject : Object {
    public T AddComponent<T>() where T : MonoBehaviour, new() {
      T component = new T();
      Send(component, "Awake");
      return component;
    }
  }
}
