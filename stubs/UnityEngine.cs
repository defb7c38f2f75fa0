// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events and
// UnityEngine.Networking): not the engine, only the members that FileManager, the start and the
// tests call, and a frame loop that the start and the tests drive in place of Unity's player loop.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        /// <summary>Clones a GameObject with its components and children; a cloned Button gets an onClick of its own.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name);
            foreach (Component component in original.components)
            {
                Component clone = (Component)component.MemberwiseClone();
                if (clone is Button button)
                {
                    button.onClick = new Events.UnityEvent();
                }
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in original.transform.children)
            {
                Instantiate(child.gameObject, copy.transform);
            }
            copy.transform.SetParent(parent);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // Destroy takes effect at once here, marking the object dead and detaching a
            // GameObject from its parent; Unity delays the destruction until after the current
            // frame's update loop.
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
            }
        }
    }

    public class GameObject : Object
    {
        public string name;
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// SetActive here only sets the flag; Unity also calls OnEnable or OnDisable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class
        {
            return GetComponent<T>() ?? transform.children.Select(child => child.gameObject.GetComponentInChildren<T>()).FirstOrDefault(found => found != null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        private Transform parent;
        public readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour()
        {
            FrameLoop.behaviours.Add(this);
        }

        public void StartCoroutine(IEnumerator routine) => FrameLoop.Step(routine);
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1;
        public bool blocksRaycasts = true;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1;
        }

        public static Color green => new Color(0, 1, 0);
        public static Color red => new Color(1, 0, 0);

        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        /// <summary>The image bytes the texture was loaded from.</summary>
        public readonly byte[] data;

        public Texture2D(byte[] data)
        {
            this.data = data;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// dataPath here is the program's own folder; Unity gives the project's Assets folder in
        /// the editor, or the player's data folder in a build.
        /// </summary>
        public static string dataPath => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        public static void Quit() => FrameLoop.quit = true;
    }

    public class WWW
    {
        public readonly Texture2D texture;

        public WWW(string url)
        {
            // The constructor blocks until the download ends and throws an AggregateException if
            // it fails; Unity's WWW returns at once and loads in the background.
            texture = new Texture2D(Networking.UnityWebRequest.Fetch(url).Result);
        }
    }

    /// <summary>Begin makes the calling thread the main thread; each frame runs the work posted to it, then the coroutines due.</summary>
    public static class FrameLoop
    {
        private class MainThread : SynchronizationContext
        {
            internal readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();

            public override void Post(SendOrPostCallback work, object state) => posted.Enqueue(() => work(state));
        }

        private static MainThread mainThread;
        private static List<KeyValuePair<IEnumerator, double>> coroutines;
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double lastFrame;
        internal static List<MonoBehaviour> behaviours;
        internal static bool quit;

        public static bool Running => !quit;

        public static void Begin()
        {
            mainThread = new MainThread();
            coroutines = new List<KeyValuePair<IEnumerator, double>>();
            behaviours = new List<MonoBehaviour>();
            quit = false;
            SynchronizationContext.SetSynchronizationContext(mainThread);
        }

        public static void Post(Action work) => mainThread.Post(_ => work(), null);

        /// <summary>Runs frames until Application.Quit, then sends OnDisable to each behaviour.</summary>
        public static void Run()
        {
            while (!quit)
            {
                Frame();
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                behaviour.GetType().GetMethod("OnDisable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
        }

        public static void Frame()
        {
            Thread.Sleep(10);
            // Answers the window system, as the clipboard on X11 needs.
            System.Windows.Forms.Application.DoEvents();
            double now = clock.Elapsed.TotalSeconds;
            Time.deltaTime = (float)(now - lastFrame);
            lastFrame = now;
            while (mainThread.posted.TryDequeue(out Action work))
            {
                Log(work);
            }
            foreach (var coroutine in coroutines.ToList())
            {
                if (coroutine.Value < lastFrame)
                {
                    coroutines.Remove(coroutine);
                    Step(coroutine.Key);
                }
            }
        }

        /// <summary>Runs a coroutine to its next yield and keeps it until then.</summary>
        internal static void Step(IEnumerator routine)
        {
            bool more = false;
            Log(() => more = routine.MoveNext());
            if (more)
            {
                // Only WaitForSeconds delays a coroutine here; any other yielded value, such as a
                // web request operation, resumes it in the next frame, whereas Unity waits for an
                // AsyncOperation to finish.
                double wait = routine.Current is WaitForSeconds seconds ? seconds.seconds : 0;
                coroutines.Add(new KeyValuePair<IEnumerator, double>(routine, clock.Elapsed.TotalSeconds + wait));
            }
        }

        /// <summary>Prints an exception as Unity's console shows it, instead of ending the program.</summary>
        private static void Log(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetBaseException());
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke() => listeners.ToList().ForEach(call => call());
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = string.Empty;
        public Color color;
    }

    public class RawImage : Component
    {
        public Texture texture;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
    }

    public class Button : Component
    {
        public ColorBlock colors;
        public Events.UnityEvent onClick = new Events.UnityEvent();
    }

    public class InputField : Component
    {
        private string value = string.Empty;
        public Text textComponent;

        public string text
        {
            get => value;
            set
            {
                this.value = value;
                textComponent.text = value;
            }
        }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>Fetches file:// and http(s) URLs off the main thread; any failure is a ConnectionError.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        private readonly string url;
        internal Task<byte[]> download;

        internal UnityWebRequest(string url)
        {
            this.url = url;
        }

        public Result result => !download.IsCompleted ? Result.InProgress : download.Status == TaskStatus.RanToCompletion ? Result.Success : Result.ConnectionError;

        internal static Task<byte[]> Fetch(string url)
        {
            return Task.Run(() => url.StartsWith("file://") ? File.ReadAllBytes(url.Substring("file://".Length)) : new WebClient().DownloadData(url));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            download = Fetch(url);
            return new UnityWebRequestAsyncOperation { request = this, sent = FrameLoop.lastFrame };
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation
    {
        internal UnityWebRequest request;
        internal double sent;

        /// <summary>As in Unity, a request is seen done in a frame after the one that sent it.</summary>
        public bool isDone => request.download.IsCompleted && FrameLoop.lastFrame > sent;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string url) => new UnityWebRequest(url);
    }

    public static class DownloadHandlerTexture
    {
        /// <summary>
        /// GetContent wraps the downloaded bytes without decoding them, where Unity decodes the
        /// image into a texture.
        /// </summary>
        public static Texture2D GetContent(UnityWebRequest www) => new Texture2D(www.download.Result);
    }
}
