// Unity 引擎替身（UnityEngine 核心部分）：不是 Unity，只让 src/ 的脚本在 .NET 上运行。
// 只实现脚本、播放器替身和测试调用到的成员；PlayerLoop.RunFrame 是播放器和测试共用的一帧。
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public string name;
        public Transform transform { get; } = new Transform();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// This stub never sends Awake, unlike Unity, which calls Awake before OnEnable on each
        /// added component.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            // 场景加载中先建好全部对象，再统一 OnEnable（和 Unity 一样）
            if (!SceneManager.Loading)
                PlayerLoop.Send(component, "OnEnable");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 forward { get; set; } = new Vector3(0, 0, 1);
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;

        public void StartCoroutine(IEnumerator routine)
        {
            // Only an unfinished AsyncOperation holds a coroutine here; any other yielded value
            // resumes next frame, unlike Unity, which also waits on timers and nested coroutines.
            if (routine.MoveNext())
                PlayerLoop.Coroutines.Add(routine);
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public enum RuntimeInitializeLoadType { BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
        public RuntimeInitializeLoadType loadType { get; }
    }

    public class SerializeField : Attribute { }

    public class ExecuteAlways : Attribute { }

    public enum LogType { Error, Warning, Log }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);

        static void Write(object message, LogType type)
        {
            var text = message?.ToString();
            Console.WriteLine(type == LogType.Log ? text : $"{type}: {text}");
            Application.Raise(text, type);
        }
    }

    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer, LinuxEditor, WebGLPlayer }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        // 两个目录由宿主（播放器替身或测试）设定
        public static string persistentDataPath { get; set; }
        public static string streamingAssetsPath { get; set; }

        /// <summary>
        /// Always a desktop player value picked from the host OS, unlike Unity, which also reports
        /// editor, mobile and WebGL platforms.
        /// </summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// Only raises quitting, and the host's loop decides when to stop, whereas Unity's player
        /// shuts the application down.
        /// </summary>
        public static void Quit() => quitting?.Invoke();

        /// <summary>
        /// The stack trace is always empty here; Unity passes one to logMessageReceived.
        /// </summary>
        internal static void Raise(string condition, LogType type) => logMessageReceived?.Invoke(condition, "", type);
    }

    /// <summary>
    /// 存在 persistentDataPath/PlayerPrefs.json，每次写入即落盘。
    /// </summary>
    public static class PlayerPrefs
    {
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        /// <summary>
        /// Every get and set rereads the whole file, unlike Unity, which keeps prefs in memory
        /// between saves.
        /// </summary>
        static Dictionary<string, string> Read() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue = "") =>
            Read().TryGetValue(key, out var value) ? value : defaultValue;

        public static int GetInt(string key, int defaultValue = 0) =>
            Read().TryGetValue(key, out var value) ? int.Parse(value) : defaultValue;

        public static void SetInt(string key, int value) => SetString(key, value.ToString());

        public static void SetString(string key, string value)
        {
            var prefs = Read();
            prefs[key] = value;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
        }
    }

    /// <summary>
    /// 一帧：先执行 await 的续体和 schedule.Execute 的动作，再推进协程，最后调用组件的 Start、Update、OnGUI。
    /// </summary>
    public static class PlayerLoop
    {
        sealed class FrameContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue(() => d(state));
        }

        static readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();
        static readonly SynchronizationContext Context = new FrameContext();
        internal static readonly List<Action> Scheduled = new List<Action>();
        internal static readonly List<IEnumerator> Coroutines = new List<IEnumerator>();

        // 和 Unity 运行时一样，Type.GetType("X, 程序集名") 能找到 Assembly.Load(bytes) 载入的程序集
        static PlayerLoop() => AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            AppDomain.CurrentDomain.GetAssemblies().LastOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);

        public static void RunFrame()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Graphics.Drawn.Clear();
            for (var n = Posted.Count; n > 0 && Posted.TryDequeue(out var action); n--)
                Safe(action);
            var scheduled = Scheduled.ToList();
            Scheduled.Clear();
            scheduled.ForEach(Safe);
            // Coroutines advance before Start and Update here; Unity resumes yield-null coroutines
            // after Update.
            foreach (var routine in Coroutines.ToList())
            {
                if (routine.Current is AsyncOperation op && !op.isDone)
                    continue;
                Safe(() => { if (!routine.MoveNext()) Coroutines.Remove(routine); });
            }
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    Send(behaviour, "Start");
                }
                Send(behaviour, "Update");
                Send(behaviour, "OnGUI");
            }
        }

        internal static void Reset()
        {
            GameObject.All.Clear();
            Scheduled.Clear();
            Coroutines.Clear();
        }

        /// <summary>
        /// 按名字调用消息方法：私有的、声明在基类上的也算，派生类的优先。
        /// </summary>
        internal static void Send(Component component, string message)
        {
            for (var type = component.GetType(); type != typeof(MonoBehaviour) && type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    Safe(() => method.Invoke(component, null));
                    return;
                }
            }
        }

        static void Safe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Logged as LogType.Error; Unity reports exceptions thrown from messages as
                // LogType.Exception, which this stub's LogType lacks.
                Debug.LogError((ex as TargetInvocationException)?.InnerException ?? ex);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>
        /// 宿主登记的场景构建函数，代替 Unity 的场景文件。
        /// </summary>
        public static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();
        internal static bool Loading;
        static Scene _active;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName)
        {
            // Loads synchronously inside the calling frame, unlike Unity, which finishes LoadScene
            // in the next frame.
            PlayerLoop.Reset();
            _active = new Scene { name = sceneName };
            Loading = true;
            try
            {
                Builders[sceneName]();
            }
            finally
            {
                Loading = false;
            }
            foreach (var component in Object.FindObjectsOfType<Component>())
                PlayerLoop.Send(component, "OnEnable");
        }
    }
}

namespace UnityEngine.Serialization
{
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
