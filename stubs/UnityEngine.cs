// Stand-in for the Unity engine (not served by any registry): objects, components and a plain
// frame loop (Engine.Tick) that runs Awake, Start, Update and coroutines. No renderer, no physics
// beyond the box raycasts its callers read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }

        // A destroyed object compares equal to null, as the game's code expects.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        /// <summary>
        /// A component passed here is copied alone, still pointing at the same GameObject and not
        /// added to its component list, unlike Unity, which clones the whole GameObject and returns
        /// the copy's component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Engine.Clone(go, null, false);
            var copy = (T)original.MemberwiseClone();
            copy.destroyed = false;
            copy.name = original.name + "(Clone)";
            return copy;
        }
        /// <summary>
        /// This overload and the next cast original to GameObject, so passing a component throws
        /// InvalidCastException, unlike Unity, which clones the component's GameObject and returns
        /// the matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)(Object)Engine.Clone((GameObject)(Object)original, parent, worldPositionStays);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject go = Engine.Clone((GameObject)(Object)original, null, false);
            go.transform.position = position;
            go.transform.rotation = rotation;
            return (T)(Object)go;
        }

        // Destroy takes effect at the end of the frame; DestroyImmediate at once.
        public static void Destroy(Object obj) { if (obj != null) Engine.destroyQueue.Add(obj); }
        public static void DestroyImmediate(Object obj) { Engine.DestroyNow(obj); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private Transform own;
        private bool active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            own = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            own.owner = this;
            components.Add(own);
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get { return own; } }
        internal void SetTransform(Transform t) { components.Remove(own); own = t; t.owner = this; components.Insert(0, t); }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (own.parent == null || own.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Only Awake is run when an object becomes active in this stub; Unity would also call
        /// OnEnable here, and OnDisable on deactivation, which this stub never calls.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (activeInHierarchy) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        /// <summary>
        /// Unity also calls OnEnable on a new component of an active object; this stub runs only
        /// Awake, through Engine.Added.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            Engine.Added(component);
            return component;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (!c.destroyed && c is T t) return t; return default(T); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c)); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (Component c in go.components) if (!c.destroyed && c is T t) found.Add(t);
            foreach (Transform child in go.own.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner != null ? owner.name : base.name; } set { if (owner != null) owner.name = value; else base.name = value; } }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// This stub starts the coroutine even when the object is inactive, unlike Unity, which
        /// refuses and logs an error; a yielded Coroutine is not waited on here but counts as a
        /// one-frame wait, as Step returns on any value other than an IEnumerator.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine();
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            Engine.Step(coroutine);
            return coroutine;
        }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
        internal bool done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
            if (gameObject != null && gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }

        public Vector3 position
        {
            get { return parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition; }
            set { localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return parentTransform != null ? parentTransform.rotation * localRotation : localRotation; }
            set { localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value; }
        }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform != null ? parentTransform.TransformPoint(p) : p;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = parentTransform != null ? parentTransform.InverseTransformPoint(point) : point;
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(p.x, localScale.x), Div(p.y, localScale.y), Div(p.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }
        private static float Div(float a, float b) { return Math.Abs(b) < 1e-9f ? 0f : a / b; }
    }

    // The frame loop of this stand-in: what the engine does each frame for the objects in the scene.
    public static class Engine
    {
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static IEnumerable<MonoBehaviour> Behaviours { get { return live.ToArray(); } }

        /// <summary>
        /// Each behaviour gets Start and then its Update in turn here, whereas Unity runs every
        /// pending Start before any Update of the frame; FixedUpdate, LateUpdate and OnEnable are
        /// never called by this loop.
        /// </summary>
        public static void Tick(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                if (behaviour.destroyed || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
                if (!behaviour.destroyed) Call(behaviour, "Update");
                foreach (Coroutine coroutine in behaviour.coroutines.ToArray()) Step(coroutine);
                behaviour.coroutines.RemoveAll(c => c.done);
            }
            foreach (Object obj in destroyQueue.ToArray()) DestroyNow(obj);
            destroyQueue.Clear();
            Input.EndFrame();
        }

        internal static void Step(Coroutine coroutine)
        {
            while (!coroutine.done && Time.time >= coroutine.waitUntil)
            {
                IEnumerator top = coroutine.stack.Peek();
                if (!top.MoveNext())
                {
                    coroutine.stack.Pop();
                    coroutine.done = coroutine.stack.Count == 0;
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested) { coroutine.stack.Push(nested); continue; }
                if (current is WaitForSeconds wait) coroutine.waitUntil = Time.time + wait.seconds;
                return;
            }
        }

        internal static void Added(Component component)
        {
            if (component is MonoBehaviour behaviour && component.gameObject.activeInHierarchy) Awaken(behaviour);
        }

        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>()) Awaken(behaviour);
        }

        private static void Awaken(MonoBehaviour behaviour)
        {
            if (behaviour.awake || behaviour.destroyed) return;
            behaviour.awake = true;
            live.Add(behaviour);
            Call(behaviour, "Awake");
        }

        private static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo info;
            var key = (behaviour.GetType(), method);
            if (!methods.TryGetValue(key, out info))
            {
                for (Type t = key.Item1; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = info;
            }
            if (info == null) return;
            try { info.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Debug.LogError(behaviour.GetType().Name + "." + method + ": " + e.InnerException); }
        }

        /// <summary>
        /// Unity calls OnDestroy on each destroyed behaviour; this stub calls nothing, only marking
        /// components destroyed and dropping them from the frame loop.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) { c.destroyed = true; if (c is MonoBehaviour b) live.Remove(b); }
                if (go.transform.parentTransform != null) go.transform.parentTransform.children.Remove(go.transform);
                go.transform.parentTransform = null;
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour b) live.Remove(b);
            }
            obj.destroyed = true;
        }

        // Copies a hierarchy: each component is copied field by field, and references to objects
        // inside the copied hierarchy are pointed at their copies.
        internal static GameObject Clone(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, map);
            foreach (Object value in map.Values)
                if (value is Component component) Remap(component, map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            if (parent == null) { copy.transform.localPosition = original.transform.localPosition; copy.transform.localRotation = original.transform.localRotation; }
            if (copy.activeInHierarchy) Wake(copy);
            return copy;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name);
            copy.layer = original.layer;
            typeof(GameObject).GetField("active", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, original.activeSelf);
            map[original] = copy;
            copy.components.Clear();
            foreach (Component c in original.components)
            {
                if (c.destroyed) continue;
                var clone = (Component)c.MemberwiseCloneInternal();
                clone.owner = copy;
                if (clone is MonoBehaviour b) { b.awake = false; b.started = false; }
                if (clone is Transform t)
                {
                    copy.SetTransform(t);
                    t.parentTransform = null;
                    typeof(Transform).GetField("children", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, new List<Transform>());
                }
                else copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in original.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (Type t = component.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType == typeof(List<Coroutine>)) field.SetValue(component, new List<Coroutine>());
                    else if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object mapped)) field.SetValue(component, mapped);
                }
        }
    }

    internal static class CloneExtension
    {
        private static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static object MemberwiseCloneInternal(this object o) { return memberwise.Invoke(o, null); }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static int frameCount;
    }

    public static class Debug
    {
        public static void Log(object message) { System.Console.WriteLine(message); }
        public static void LogError(object message) { System.Console.WriteLine("Error: " + message); }
    }

    // Keys are pressed by the host for one frame (Press) or held (Hold) until released.
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> tapped = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        public static void Press(params KeyCode[] keys) { foreach (KeyCode k in keys) { down.Add(k); held.Add(k); tapped.Add(k); } }
        public static void Hold(KeyCode key) { held.Add(key); }
        public static void Release(KeyCode key) { held.Remove(key); }

        internal static void EndFrame()
        {
            down.Clear();
            foreach (KeyCode k in tapped) held.Remove(k);
            tapped.Clear();
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, AltGr
    }

    public static class LayerMask
    {
        private static readonly List<string> layers = new List<string> { "Default" };
        /// <summary>
        /// An unknown name is added as a new layer and its index returned, unlike Unity, which
        /// returns -1 for a name not defined in the project.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (!layers.Contains(layerName)) layers.Add(layerName);
            return layers.IndexOf(layerName);
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors;
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; colors = new Dictionary<string, Color>(); }
        public Material(Material source) { shader = source.shader; name = source.name; colors = new Dictionary<string, Color>(source.colors); }

        /// <summary>
        /// True here only after SetColor stored that name, unlike Unity, which answers from the
        /// shader's properties.
        /// </summary>
        public bool HasProperty(string property) { return colors.ContainsKey(property); }
        public Color GetColor(string property) { Color c; return colors.TryGetValue(property, out c) ? c : Color.black; }
        public void SetColor(string property, Color value) { colors[property] = value; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled = true;
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = (Material[])value.Clone(); } }
        public Material sharedMaterial { get { return materials.Length > 0 ? materials[0] : null; } }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class ParticleSystem : Component
    {
        internal Color startColor = Color.white;
        internal bool playOnAwake = true;
        internal bool emitting = true;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get { return system.startColor; } set { system.startColor = value.color; } }
            public bool playOnAwake { get { return system.playOnAwake; } set { system.playOnAwake = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get { return system.emitting; } set { system.emitting = value; } }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient { color = color }; }
        }
    }

    public class Rigidbody : Component { }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) { return origin + direction * distance; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public abstract bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // The ray is taken into the box's own space and met with its three pairs of faces.
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            Vector3 o = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - center - o;
            float near = float.MinValue, far = float.MaxValue;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] * 0.5f;
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < -half || o[i] > half) return false; continue; }
                float t1 = (-half - o[i]) / d[i], t2 = (half - o[i]) / d[i];
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            if (axis < 0 || near < 0f || near > maxDistance) return false;
            Vector3 local = o + d * near;
            Vector3 normal = Vector3.zero;
            normal[axis] = d[axis] > 0 ? -1f : 1f;
            hitInfo.point = transform.TransformPoint(local + center);
            hitInfo.normal = transform.TransformDirection(normal).normalized;
            hitInfo.distance = Vector3.Distance(ray.origin, hitInfo.point);
            return hitInfo.distance <= maxDistance;
        }
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        private Color[] pixels;
        public readonly int width, height;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public Color GetPixel(int x, int y) { return pixels[y * width + x]; }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// Pivot and pixelsPerUnit are ignored; the sprite keeps only texture and rect, unlike
        /// Unity's sprites, which keep both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Font : Object { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta, pivot;
        /// <summary>
        /// Built from sizeDelta alone, unlike Unity, where the rect also depends on the anchors and
        /// the parent's size.
        /// </summary>
        public Rect rect { get { return new Rect(0, 0, sizeDelta.x, sizeDelta.y); } }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            return Byte(color.r) + Byte(color.g) + Byte(color.b);
        }
        private static string Byte(float value) { return Mathf.RoundToInt(Mathf.Clamp01(value) * 255f).ToString("X2"); }
    }
}

namespace UnityEngine.Rendering
{
    // Only so the namespace that Plugin.cs imports exists.
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Never assigned in this stub, so it stays null, while Unity sets it when an EventSystem
        /// is enabled.
        /// </summary>
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Button : Behaviour
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { }
    }
}
