// Stand-in for the Unity engine, which no registry serves: objects and components, a frame loop, key
// presses, scene loads, a pinhole camera, sphere raycasts and the IMGUI label calls, with the members that
// ImprovedShop calls and the few that the host's part (the example and the tests) needs. No rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, == is not overridden, so a destroyed object or component does not compare
    /// equal to null.
    /// </summary>
    public class Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();

        public string name;

        public static void DontDestroyOnLoad(Object target) => Owner(target).kept = true;

        /// Destroys a whole GameObject, or one component; OnDestroy runs on each component removed.
        public static void Destroy(Object target)
        {
            // Destruction happens at once, with OnDestroy called inside this call. Unity defers
            // destruction to the end of the frame.
            if (target is Component component)
            {
                component.gameObject.components.Remove(component);
                Engine.Send(component, "OnDestroy");
                return;
            }

            var gameObject = (GameObject)target;

            if (Live.Remove(gameObject))
            {
                foreach (var each in gameObject.components.ToArray())
                {
                    Destroy(each);
                }
            }
        }

        private static GameObject Owner(Object target) => target as GameObject ?? ((Component)target).gameObject;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;

        public HideFlags hideFlags;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// Creates the component and runs its Awake, private or not.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Only Awake runs here. OnEnable, and Start, which Unity calls before the first
            // Update, are never called.
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// Objects have no parents here, so this looks on the component's own object.
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0f, 0f, 1f);
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    /// The host's part of the frame loop.
    public static class Engine
    {
        private static readonly List<string> drawn = new List<string>();

        /// Runs one frame: advances Time, calls Update on each live behaviour, then OnGUI for Layout and
        /// for Repaint. The keys are pressed in this frame. Returns the texts GUI.Label drew on Repaint.
        public static List<string> RunFrame(float deltaTime = 0.1f, params KeyCode[] pressed)
        {
            Input.pressed = pressed;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            drawn.Clear();

            foreach (var (message, type) in new[] { ("Update", EventType.Layout), ("OnGUI", EventType.Layout), ("OnGUI", EventType.Repaint) })
            {
                Event.current.type = type;

                foreach (var behaviour in Object.Live.ToArray().SelectMany(o => o.components.ToArray()).OfType<MonoBehaviour>())
                {
                    if (behaviour.gameObject.components.Contains(behaviour))
                    {
                        Send(behaviour, message);
                    }
                }
            }

            Input.pressed = Array.Empty<KeyCode>();
            return new List<string>(drawn);
        }

        internal static void Drew(string text) => drawn.Add(text);

        internal static void Send(Component component, string message)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);

                if (method != null)
                {
                    method.Invoke(component, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static KeyCode[] pressed = Array.Empty<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Array.IndexOf(pressed, key) >= 0;
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Mouse0 = 323
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt(Dot(a - b, a - b));

        internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        /// <summary>
        /// A zero vector gives NaN components here, while Unity's normalized gives the zero vector
        /// for a very short one.
        /// </summary>
        internal Vector3 Normalized() => this * (1f / Distance(this, default));
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        /// <summary>
        /// Math.Clamp throws when min exceeds max, while Unity's Mathf.Clamp returns a value
        /// without throwing.
        /// </summary>
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public struct LayerMask
    {
        public int value;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum TextAnchor
    {
        MiddleCenter = 4
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    /// A camera looking along its transform's forward, with a 60° vertical field of view.
    public sealed class Camera : Component
    {
        /// <summary>
        /// Takes the camera on the first live object that has one. Unity looks for an enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.Live.Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null);

        /// x and y run from 0 to 1 across the screen; z is the depth, not positive behind the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var forward = transform.forward.Normalized();
            var right = Vector3.Cross(Vector3.up, forward).Normalized();
            var up = Vector3.Cross(forward, right);
            var offset = position - transform.position;
            var depth = Vector3.Dot(offset, forward);
            var half = (float)Math.Tan(Math.PI / 6) * depth;
            var aspect = Screen.width / (float)Screen.height;
            return new Vector3(0.5f + Vector3.Dot(offset, right) / (2f * half * aspect), 0.5f + Vector3.Dot(offset, up) / (2f * half), depth);
        }
    }

    /// A sphere around its object's position.
    public sealed class Collider : Component
    {
        public float radius = 0.5f;
    }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// Every sphere collider on a layer in the mask that the ray meets within maxDistance, unsorted.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is ignored here. A sphere the ray starts inside counts as a
            // hit at distance 0 if its centre lies ahead, whereas Unity's raycasts never report a
            // collider the ray starts inside.
            var hits = new List<RaycastHit>();
            direction = direction.Normalized();

            foreach (var collider in Object.Live.Select(o => o.GetComponent<Collider>()).Where(c => c != null && (layerMask & (1 << c.gameObject.layer)) != 0))
            {
                var toCenter = collider.transform.position - origin;
                var along = Vector3.Dot(toCenter, direction);
                var square = collider.radius * collider.radius - (Vector3.Dot(toCenter, toCenter) - along * along);
                var distance = along - (float)Math.Sqrt(Math.Max(square, 0f));

                if (square >= 0f && along >= 0f && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit { distance = Math.Max(distance, 0f), collider = collider });
                }
            }

            return hits.ToArray();
        }
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = new Color(1f, 1f, 1f, 1f);

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current.type == EventType.Repaint)
            {
                Engine.Drew(text);
            }
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class Event
    {
        public static Event current = new Event();

        public EventType type;
    }

    public enum EventType
    {
        Layout = 8,
        Repaint = 7
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// Destroys every object not kept by DontDestroyOnLoad, then raises sceneLoaded.
        public static void LoadScene(string sceneName)
        {
            // Everything happens inside this call. Unity finishes a LoadScene in the next frame
            // and only then raises sceneLoaded.
            foreach (var gameObject in Object.Live.Where(o => !o.kept).ToArray())
            {
                Object.Destroy(gameObject);
            }

            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
