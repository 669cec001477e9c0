// Stand-in for the Unity engine; the host runs frames with Application.Frame, and a .prefab under Resources lists its component types, one a line, after '#' comments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine {
  public class Object {
    public string name;

    /// <summary>
    /// Works only on prefabs from Resources.Load and adds fresh components of the listed types,
    /// whereas Unity clones any object with its field values.
    /// </summary>
    public static Object Instantiate(Object original) {
      GameObject copy = new GameObject(original.name + "(Clone)");
      foreach (Type type in ((GameObject) original).prefabTypes) {
        copy.AddComponent(type);
      }
      return copy;
    }

    /// <summary>
    /// Destruction happens at once here, with OnDestroy run during the call, whereas Unity defers
    /// it to the end of the frame.
    /// </summary>
    public static void Destroy(Object target) {
      GameObject gameObject = target as GameObject;
      foreach (Component component in (gameObject != null) ? gameObject.components.ToArray() : new Component[] { (Component) target }) {
        component.gameObject.components.Remove(component);
        if (Component.live.Remove(component)) {
          component.Call("OnDestroy");
        }
      }
    }

    /// <summary>
    /// Does nothing in this stub, since LoadLevel destroys nothing; in Unity it keeps the object
    /// alive across level loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) {
    }
  }

  public class GameObject : Object {
    internal List<Component> components = new List<Component>();
    internal Type[] prefabTypes;

    public GameObject(string name) {
      this.name = name;
    }

    public Component AddComponent(Type type) {
      Component component = (Component) Activator.CreateInstance(type);
      component.gameObject = this;
      this.components.Add(component);
      Component.live.Add(component);
      component.Call("Awake");
      return component;
    }

    public T AddComponent<T>() where T : Component {
      return (T) this.AddComponent(typeof(T));
    }

    public T GetComponent<T>() where T : Component {
      return this.components.OfType<T>().FirstOrDefault();
    }
  }

  public class Component : Object {
    internal static List<Component> live = new List<Component>();
    internal bool started;

    public GameObject gameObject { get; internal set; }

    internal void Call(string method, params object[] args) {
      MethodInfo info = this.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      if (info != null) {
        info.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null);
      }
    }
  }

  public class MonoBehaviour : Component {
    internal static List<Routine> routines = new List<Routine>();

    public void StartCoroutine(IEnumerator steps) {
      Routine routine = new Routine { owner = this, steps = steps };
      if (routine.Step()) {
        routines.Add(routine);
      }
    }
  }

  internal class Routine {
    public MonoBehaviour owner;
    public IEnumerator steps;
    public float at;

    public bool Step() {
      if (!this.steps.MoveNext()) {
        return false;
      }
      WaitForSeconds wait = this.steps.Current as WaitForSeconds;
      this.at = (wait != null) ? Time.time + wait.seconds : 0f;
      return true;
    }
  }

  public class WaitForSeconds {
    public float seconds;

    public WaitForSeconds(float seconds) {
      this.seconds = seconds;
    }
  }

  public class ContextMenuAttribute : Attribute {
    public string menuItem;

    public ContextMenuAttribute(string menuItem) {
      this.menuItem = menuItem;
    }
  }

  public enum RuntimePlatform {
    OSXEditor,
    OSXPlayer,
    WindowsPlayer,
    WindowsEditor,
    IPhonePlayer,
    Android,
    LinuxPlayer
  }

  public static class Application {
    public static bool isEditor;
    public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
    public static int targetFrameRate;

    public static string loadedLevelName { get; private set; } = "";

    /// <summary>
    /// Loads no scene and destroys no objects, unlike Unity; it records the name and at once calls
    /// OnLevelWasLoaded with index 0 on every live component.
    /// </summary>
    public static void LoadLevel(string name) {
      loadedLevelName = name;
      foreach (Component component in Component.live.ToArray()) {
        component.Call("OnLevelWasLoaded", 0);
      }
    }

    public static void Frame(float deltaTime) {
      Time.deltaTime = deltaTime;
      Time.time += deltaTime;
      Routine[] due = MonoBehaviour.routines.ToArray();
      foreach (Component component in Component.live.ToArray()) {
        if (Component.live.Contains(component)) {
          if (!component.started) {
            component.started = true;
            component.Call("Start");
          }
          component.Call("Update");
        }
      }
      foreach (Routine routine in due) {
        if (!Component.live.Contains(routine.owner) || (Time.time >= routine.at && !routine.Step())) {
          MonoBehaviour.routines.Remove(routine);
        }
      }
    }
  }

  public static class PlayerPrefs {
    static readonly string file = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");
    static readonly Dictionary<string, string> prefs = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();

    public static int GetInt(string key) {
      int value;
      return int.TryParse(GetString(key), out value) ? value : 0;
    }

    public static void SetInt(string key, int value) {
      SetString(key, value.ToString());
    }

    public static string GetString(string key, string defaultValue = "") {
      string value;
      return prefs.TryGetValue(key, out value) ? value : defaultValue;
    }

    /// <summary>
    /// Every change is written to the file at once, whereas Unity keeps changes in memory until
    /// PlayerPrefs.Save or quitting.
    /// </summary>
    public static void SetString(string key, string value) {
      prefs[key] = value;
      Save();
    }

    public static void DeleteKey(string key) {
      prefs.Remove(key);
      Save();
    }

    public static void DeleteAll() {
      prefs.Clear();
      Save();
    }

    static void Save() {
      File.WriteAllText(file, JsonSerializer.Serialize(prefs));
    }
  }

  public static class Resources {
    public static Object Load(string path) {
      string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".prefab");
      if (!File.Exists(file)) {
        return null;
      }
      GameObject prefab = new GameObject(Path.GetFileName(path));
      prefab.prefabTypes = File.ReadAllLines(file).Where(line => !line.StartsWith("#")).Select(line => AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(line)).First(type => type != null)).ToArray();
      return prefab;
    }
  }

  public class GUISkin : Object {
  }

  public class AudioSource : Component {
    public bool isPlaying;

    /// <summary>
    /// Only sets the flag, which nothing clears; Unity plays the clip and reports isPlaying false
    /// once it ends.
    /// </summary>
    public void Play() {
      this.isPlaying = true;
    }
  }

  public static class Screen {
    public static float dpi = 96f;
  }

  public static class SystemInfo {
    public static readonly string operatingSystem = Environment.OSVersion.ToString();
  }

  public static class Debug {
    public static void Log(object message) {
      Console.WriteLine(message);
    }
  }

  public static class Time {
    static readonly Stopwatch clock = Stopwatch.StartNew();
    public static float deltaTime;
    public static float time;

    public static float realtimeSinceStartup {
      get { return (float) clock.Elapsed.TotalSeconds; }
    }
  }

  public static class Mathf {
    public static float PerlinNoise(float x, float y) {
      int left = (int) Math.Floor(x), top = (int) Math.Floor(y);
      float dx = x - left, dy = y - top;
      float u = dx * dx * dx * (dx * (dx * 6 - 15) + 10), v = dy * dy * dy * (dy * (dy * 6 - 15) + 10);
      float upper = Lerp(Gradient(left, top, dx, dy), Gradient(left + 1, top, dx - 1, dy), u);
      float lower = Lerp(Gradient(left, top + 1, dx, dy - 1), Gradient(left + 1, top + 1, dx - 1, dy - 1), u);
      return (Lerp(upper, lower, v) + 1f) / 2f;
    }

    static float Gradient(int x, int y, float dx, float dy) {
      int hash = (x * 374761393 + y * 668265263) * 1274126177 >> 13;
      return (((hash & 1) == 0) ? dx : -dx) + (((hash & 2) == 0) ? dy : -dy);
    }

    static float Lerp(float a, float b, float t) {
      return a + (b - a) * t;
    }
  }

  public static class Random {
    static readonly System.Random random = new System.Random();

    public static float value {
      get { return (float) random.NextDouble(); }
    }

    public static float Range(float min, float max) {
      return min + value * (max - min);
    }
  }

  public struct Vector3 {
    public float x, y, z;

    public Vector3(float x, float y, float z) {
      this.x = x;
      this.y = y;
      this.z = z;
    }
  }

  public struct Matrix4x4 {
    public System.Numerics.Matrix4x4 values;

    public static Matrix4x4 Scale(Vector3 scale) {
      return new Matrix4x4 { values = System.Numerics.Matrix4x4.CreateScale(scale.x, scale.y, scale.z) };
    }

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) {
      return new Matrix4x4 { values = a.values * b.values };
    }
  }

  public class Camera : Component {
    public static Camera main = new Camera();
    public Matrix4x4 projectionMatrix = new Matrix4x4 { values = System.Numerics.Matrix4x4.Identity };
  }
}
