// Stand-in for the Unity engine (UnityEngine, its UI, SceneManagement, Events and Rendering parts):
// a plain hierarchy of GameObjects and components with Unity's null rule, Awake on activation,
// cloning, coroutines on a real-time clock and scene changes. UnityHost is the host's side of the
// engine, which a test or the example drives: it advances real time and changes the active scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>Unity's null rule: a destroyed object counts as null.</summary>
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object left, Object right) =>
            !left || !right ? !left && !right : ReferenceEquals(left, right);
        public static bool operator !=(Object left, Object right) => !(left == right);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// worldPositionStays is ignored, so the copy keeps the original's local values. Unity does
        /// that only for false; with true it keeps the original's world pose.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = Clone(original, parent);
            copy.name = original.name + "(Clone)";
            UnityHost.Wake(copy);
            return copy;
        }

        /// <summary>Copies an asset that is not a GameObject.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>Destroys a GameObject with its children and components.</summary>
        public static void DestroyImmediate(Object target)
        {
            // Only GameObjects are accepted, so a Component fails the cast; Unity would destroy
            // just that component. OnDestroy is never called here, unlike in Unity.
            GameObject gameObject = (GameObject)target;
            gameObject.transform.SetParent(null, false);
            foreach (Transform child in gameObject.transform.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.destroyed = true;
                foreach (Component part in child.gameObject.components) part.destroyed = true;
                GameObject.all.Remove(child.gameObject);
            }
        }

        private static GameObject Clone(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name) { active = original.active };
            copy.components.Clear();
            foreach (Component part in original.components)
            {
                // MemberwiseClone leaves fields that point into the original hierarchy still
                // pointing there. Unity repoints such references to the matching objects in the
                // copy.
                Component clone = (Component)part.MemberwiseClone();
                clone.gameObject = copy;
                clone.awoken = false;
                if (clone is Transform transform)
                {
                    transform.children = new List<Transform>();
                    transform.parentTransform = null;
                    copy.transform = transform;
                }
                copy.components.Add(clone);
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in original.transform.children) Clone(child.gameObject, copy.transform);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool user = components.Any(type => typeof(TMPro.TMP_Text).IsAssignableFrom(type) || type == typeof(Canvas));
            transform = user ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            all.Add(this);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; internal set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            UnityHost.Wake(this);
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            UnityHost.Wake(this);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Only a plain name matches here, while Unity's Find also takes a path with '/'
        /// separators.
        /// </summary>
        public static GameObject Find(string name) =>
            all.FirstOrDefault(gameObject => gameObject.activeInHierarchy && gameObject.name == name);
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform current = transform; current; current = current.parent)
                if ((includeInactive || current.gameObject.activeInHierarchy) && current.TryGetComponent(out T found))
                    return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal float resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Unity refuses to start a coroutine on an inactive GameObject and stops one when its
        /// object is deactivated. Here a coroutine ends only when its owner is destroyed or the
        /// routine finishes.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine, owner = this };
            UnityHost.running.Add(coroutine);
            UnityHost.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => UnityHost.running.Remove(routine);
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    /// <summary>The host's side of the engine.</summary>
    public static class UnityHost
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        private static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();

        /// <summary>Lets real time pass, then runs one frame of every coroutine that is due.</summary>
        public static void Advance(float seconds)
        {
            Time.realtimeSinceStartup += seconds;
            foreach (Coroutine coroutine in running.ToArray())
                if (running.Contains(coroutine) && coroutine.resumeAt <= Time.realtimeSinceStartup) Step(coroutine);
        }

        public static void LoadScene(string name) => SceneManagement.SceneManager.Change(name);

        public static void AddResource(string path, Object asset) => resources[path] = asset;

        internal static Object Resource(string path) => resources.TryGetValue(path, out Object asset) ? asset : null;

        internal static void Step(Coroutine coroutine)
        {
            if (!coroutine.owner || !coroutine.routine.MoveNext())
            {
                running.Remove(coroutine);
                return;
            }
            // Any other yield, including a nested IEnumerator or Coroutine, just waits for the
            // next Advance. Unity waits for a nested routine to finish.
            coroutine.resumeAt = Time.realtimeSinceStartup +
                (coroutine.routine.Current is WaitForSecondsRealtime wait ? wait.seconds : 0);
        }

        /// <summary>Calls Awake once on each component of the hierarchy that is active.</summary>
        internal static void Wake(GameObject root)
        {
            // Only Awake is called. Unity also calls OnEnable, then Start and Update, none of
            // which this stub ever calls.
            foreach (Component component in root.GetComponentsInChildren<Component>(false))
            {
                if (component.awoken || !component || !component.gameObject.activeInHierarchy) continue;
                component.awoken = true;
                for (Type type = component.GetType(); type != null; type = type.BaseType)
                {
                    MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (awake == null) continue;
                    try { awake.Invoke(component, null); }
                    catch (TargetInvocationException exception) { Console.Error.WriteLine(exception.InnerException); }
                    break;
                }
            }
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parentTransform;

        public Transform parent => parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored and local values are kept, as Unity does only for false.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public int GetSiblingIndex() => parent ? parent.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (!parent) return;
            parent.children.Remove(this);
            parent.children.Insert(Mathf.Clamp(index, 0, parent.children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
        /// <summary>
        /// The size comes from sizeDelta alone. Unity adds the parent's size times the anchor
        /// spread, so stretched anchors give a different rect.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 one => new Vector2(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
    }

    public struct Vector4
    {
        public float x, y, z, w;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => UnityHost.Resource(path) as T;
    }

    public class Mesh : Object { }
    public class Material : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Behaviour
    {
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial => sharedMaterials.FirstOrDefault();
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1;
        public bool blocksRaycasts = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active;

        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// Only the event is raised: no GameObject is destroyed, while Unity's single-mode scene
        /// load destroys the old scene's objects.
        /// </summary>
        internal static void Change(string name)
        {
            Scene previous = active;
            active = new Scene { name = name };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
    }

    public class Locale : Object
    {
        public LocaleIdentifier Identifier;
    }
}
