// Stand-in for the game engine (UnityEngine API), a host program that is not rebuilt here: only the members
// that the game's scripts, the example and the tests call. Plain objects: no rendering, no physics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine {

  public class Object {
    public string name;

    /// <summary>
    /// Unlike Unity, only a GameObject can be copied and its children are not. The copy keeps the
    /// plain name without "(Clone)", and it ends up active even when the original is inactive.
    /// </summary>
    public static Object Instantiate(Object original) {
      GameObject source = (GameObject)original;
      GameObject copy = new GameObject(source.name) { tag = source.tag };
      copy.SetActive(false);
      copy.transform.position = source.transform.position;
      foreach(Component component in source.components.Where(c => !(c is Transform))) {
        Component clone = (Component)component.MemberwiseClone();
        clone.gameObject = copy;
        if(clone is MonoBehaviour behaviour) behaviour.awake = behaviour.started = false;
        copy.components.Add(clone);
      }
      copy.SetActive(true);
      return copy;
    }

    /// <summary>
    /// Unity destroys at the end of the frame and also accepts components; here a GameObject and
    /// its children are removed at once.
    /// </summary>
    public static void Destroy(Object obj) {
      GameObject gameObject = (GameObject)obj;
      lock(GameObject.all) GameObject.all.Remove(gameObject);
      gameObject.activeSelf = false;
      foreach(GameObject child in gameObject.Children()) Destroy(child);
    }

    public static void DestroyImmediate(Object obj) {
      Destroy(obj);
    }

    // The components of type T on active objects.
    public static T[] FindObjectsOfType<T>() where T : Component {
      return GameObject.Active().SelectMany(g => g.components.OfType<T>()).ToArray();
    }
  }

  public class GameObject : Object {
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    /// <summary>
    /// Any string is accepted, whereas Unity throws for a tag not defined in its settings.
    /// </summary>
    public string tag;
    public Transform transform;
    public bool activeSelf { get; internal set; }

    public GameObject(string name) {
      this.name = name;
      activeSelf = true;
      transform = new Transform { gameObject = this };
      components.Add(transform);
      lock(all) all.Add(this);
    }

    public bool activeInHierarchy {
      get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
    }

    public void SetActive(bool value) {
      activeSelf = value;
      Wake();
    }

    // As in the engine, a behaviour wakes when its object first becomes active in the hierarchy.
    void Wake() {
      if(!activeInHierarchy) return;
      foreach(MonoBehaviour behaviour in components.OfType<MonoBehaviour>().Where(b => !b.awake).ToArray()) {
        behaviour.awake = true;
        behaviour.Call("Awake");
      }
      foreach(GameObject child in Children()) child.Wake();
    }

    internal GameObject[] Children() {
      lock(all) return all.Where(g => g.transform.parent == transform).ToArray();
    }

    internal static GameObject[] Active() {
      lock(all) return all.Where(g => g.activeInHierarchy).ToArray();
    }

    public T AddComponent<T>() where T : Component, new() {
      T component = new T { gameObject = this };
      components.Add(component);
      Wake();
      return component;
    }

    public T GetComponent<T>() where T : Component {
      return components.OfType<T>().FirstOrDefault();
    }

    // Calls the method on each behaviour whatever its access; a string value is converted to the first
    // parameter's type, and further optional parameters get their defaults.
    public void SendMessage(string method, object value = null) {
      // Unlike Unity, nothing is reported when no behaviour has the method, and Unity does not
      // convert the value's type.
      int given = value == null ? 0 : 1;
      foreach(MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray()) {
        MethodInfo m = behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(
          c => c.Name == method && c.GetParameters().Length >= given && c.GetParameters().Skip(given).All(p => p.IsOptional));
        if(m == null) continue;
        object[] args = m.GetParameters().Select(p => p.DefaultValue).ToArray();
        if(given == 1) args[0] = value is string ? Convert.ChangeType(value, m.GetParameters()[0].ParameterType, CultureInfo.InvariantCulture) : value;
        m.Invoke(behaviour, args);
      }
    }

    public static GameObject Find(string name) {
      return Active().FirstOrDefault(g => g.name == name);
    }

    public static GameObject[] FindGameObjectsWithTag(string tag) {
      return Active().Where(g => g.tag == tag).ToArray();
    }
  }

  public class Component : Object {
    public GameObject gameObject;
    public Transform transform { get { return gameObject.transform; } }
    public Camera camera { get { return GetComponent<Camera>(); } }

    public T GetComponent<T>() where T : Component {
      return gameObject.GetComponent<T>();
    }
  }

  public class MonoBehaviour : Component {
    internal bool awake, started;

    // The host's frame, the one member that is not the engine's API: each behaviour on an active object that
    // has not started gets its Start, then each its Update. An exception is written out and the frame goes on.
    public static void RunFrame(float deltaTime) {
      Time.deltaTime = deltaTime;
      MonoBehaviour[] behaviours = FindObjectsOfType<MonoBehaviour>();
      foreach(MonoBehaviour behaviour in behaviours.Where(b => !b.started && b.gameObject.activeInHierarchy)) {
        behaviour.started = true;
        behaviour.Call("Start");
      }
      foreach(MonoBehaviour behaviour in behaviours.Where(b => b.gameObject.activeInHierarchy)) behaviour.Call("Update");
    }

    internal void Call(string method) {
      try {
        GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
      } catch(TargetInvocationException e) {
        Console.WriteLine(e.InnerException);
      }
    }
  }

  public class Transform : Component {
    public Vector3 position;
    public Transform parent;

    /// <summary>
    /// Position here is a plain world value, so moving a parent does not move its children, unlike
    /// Unity.
    /// </summary>
    public void SetParent(Transform parent) {
      this.parent = parent;
    }

    // Nothing is drawn, so a rotation changes nothing.
    public void Rotate(float x, float y, float z) {
    }
  }

  public class Camera : Component {
    public float aspect = 1, orthographicSize = 5;
  }

  public class SpriteRenderer : Component {
  }

  public class Sprite : Object {
  }

  public class CanvasRenderer : Component {
  }

  public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 operator *(Vector2 v, float d) { return new Vector2(v.x * d, v.y * d); }
  }

  public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
  }

  public static class Mathf {
    public static float Max(float a, float b) { return Math.Max(a, b); }
    public static float Min(float a, float b) { return Math.Min(a, b); }
    public static int RoundToInt(float f) { return (int)Math.Round(f); }
  }

  public static class Random {
    public static int Range(int min, int max) { return System.Random.Shared.Next(min, max); }
  }

  public static class Time {
    public static float deltaTime;
  }

  public static class Screen {
    public static int sleepTimeout;
  }

  public static class SleepTimeout {
    public const int NeverSleep = -1;
  }

  public enum KeyCode { LeftAlt }

  public static class Input {
    // No keyboard here: no key is ever held.
    public static bool GetKey(KeyCode key) { return false; }
  }

  public static class PlayerPrefs {
    /// <summary>
    /// Kept in memory only, so the values are lost when the program ends, unlike Unity's
    /// PlayerPrefs.
    /// </summary>
    static readonly Dictionary<string, string> prefs = new Dictionary<string, string>();

    public static string GetString(string key) {
      lock(prefs) return prefs.TryGetValue(key, out string value) ? value : "";
    }

    public static void SetString(string key, string value) {
      lock(prefs) prefs[key] = value;
    }
  }

  public static class Debug {
    public static void Log(object message) { Console.WriteLine(message); }
  }

  public class SerializeField : Attribute {
  }
}

namespace UnityEngine.UI {

  public class Text : Component {
    public string text = "";
  }

  public class InputField : Component {
    public string text = "";
  }

  public class Image : Component {
  }
}
