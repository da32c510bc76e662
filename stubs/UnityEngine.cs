/*
 * Stand-in for the Unity engine core (UnityEngine): objects, the GameObject/Transform hierarchy,
 * components with the MonoBehaviour messages, a frame loop, math types, sprites and textures,
 * Resources and JsonUtility. Only what the plug-in and its host call; nothing is drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        /// <summary>
        /// Unity's == makes a destroyed object equal null; no such operator exists here, so a
        /// destroyed object stays non-null and this flag tells the state instead.
        /// </summary>
        internal bool destroyed;
        static readonly List<Object> doomed = new List<Object>();

        /// <summary>Clones the object's GameObject hierarchy with its components and returns the
        /// clone's counterpart of original.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = GameObject.Copy(source, map);
            foreach (var pair in map)
                if (pair.Value is Component component) component.Remap(map);
                else if (pair.Value != clone) ((GameObject)pair.Value).active = ((GameObject)pair.Key).active;
            clone.transform.SetParent(parent, worldPositionStays);
            clone.name = source.name + "(Clone)";
            clone.SetActive(source.active);
            return (T)map[original];
        }

        /// <summary>Destroys at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj) { if (obj != null && !doomed.Contains(obj)) doomed.Add(obj); }

        internal static void DestroyPending()
        {
            var now = doomed.ToArray();
            doomed.Clear();
            foreach (var obj in now)
                if (obj is GameObject go) go.DestroyNow();
                else if (obj is Component component) component.gameObject.RemoveComponent(component);
                else obj.destroyed = true;
        }

        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
    public class Material : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal bool active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            all.Add(this);
            AddComponent(types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform));
            foreach (var type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed &&
            (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            if (before) Broadcast(this, false);
            active = value;
            if (!before && activeInHierarchy) Broadcast(this, true);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            if (component is Transform && components.Count > 0) components[0] = component;
            else components.Add(component);
            if (activeInHierarchy && component is Behaviour behaviour) behaviour.Activate();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Sends OnEnable (Awake first) or OnDisable through the part of the hierarchy
        /// whose activeInHierarchy changes with root.</summary>
        internal static void Broadcast(GameObject root, bool enable)
        {
            foreach (var behaviour in root.components.OfType<Behaviour>().ToArray())
                if (enable) behaviour.Activate();
                else if (behaviour.awake && behaviour.enabled) behaviour.Send("OnDisable");
            foreach (var child in root.transform.Children())
                if (child.gameObject.active) Broadcast(child.gameObject, enable);
        }

        internal static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { active = false };
            map[source] = copy;
            foreach (var component in source.components)
            {
                var twin = component is Transform ? copy.transform : (Component)Activator.CreateInstance(component.GetType(), true);
                if (component is Transform && component.GetType() != twin.GetType())
                {
                    twin = (Component)Activator.CreateInstance(component.GetType(), true);
                    copy.components[0] = twin;
                }
                twin.gameObject = copy;
                component.CopyTo(twin);
                if (!(component is Transform)) copy.components.Add(twin);
                map[component] = twin;
            }
            foreach (var child in source.transform.Children())
                Copy(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal void RemoveComponent(Component component)
        {
            if (component is Behaviour behaviour && behaviour.isActiveAndEnabled) behaviour.Send("OnDisable");
            (component as Behaviour)?.Send("OnDestroy");
            components.Remove(component);
            component.destroyed = true;
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Broadcast(this, false);
            destroyed = true;
            foreach (var child in transform.Children()) child.gameObject.DestroyNow();
            foreach (var behaviour in components.OfType<Behaviour>()) if (behaviour.awake) behaviour.Send("OnDestroy");
            transform.SetParent(null, false);
            all.Remove(this);
            foreach (var component in components) component.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        IEnumerable<FieldInfo> Fields()
        {
            var type = GetType();
            if (!fieldCache.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != typeof(Component); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[type] = fields = list.Where(f => f.Name != "<gameObject>k__BackingField").ToArray();
            }
            return fields;
        }

        /// <summary>Copies every field, giving event fields fresh instances: runtime listeners are
        /// not cloned.</summary>
        internal void CopyTo(Component twin)
        {
            // Private and unserialized fields are copied too, unlike Unity's Instantiate, which
            // copies serialized fields only and leaves the rest at their initial values.
            foreach (var field in Fields())
            {
                var value = field.GetValue(this);
                if (value is Events.UnityEventBase) value = Activator.CreateInstance(value.GetType());
                if (field.Name == "children") value = new List<Transform>();
                if (field.Name == "parentTransform") value = null;
                if (field.Name == "awake") value = false;
                field.SetValue(twin, value);
            }
        }

        /// <summary>Points references to objects inside the cloned hierarchy at their clones.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            foreach (var field in Fields())
                if (field.GetValue(this) is Object value && map.TryGetValue(value, out var twin))
                    field.SetValue(this, twin);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awake;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) { if (!awake) Activate(); else Send(value ? "OnEnable" : "OnDisable"); }
            }
        }

        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (!awake) { awake = true; Send("Awake"); }
            if (isEnabled && gameObject.activeInHierarchy) Send("OnEnable");
        }

        /// <summary>Calls a message the way Unity does: the most derived method of that name,
        /// private ones included. An exception is logged and the frame goes on.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        internal Transform[] Children() => children.ToArray();
        public IEnumerator GetEnumerator() => Children().GetEnumerator();

        /// <summary>
        /// worldPositionStays is ignored and no positions exist here; in Unity, true adjusts the
        /// local position, rotation and scale to keep the world pose.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            if (value == parentTransform) return;
            bool before = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            if (before != gameObject.activeInHierarchy) GameObject.Broadcast(gameObject, !before);
        }

        /// <summary>
        /// A root transform gives 0 here and SetSiblingIndex leaves it in place, whereas Unity
        /// gives and changes its place among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>Finds a descendant by a path of names, inactive ones included.</summary>
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
                if ((current = current.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return current;
        }

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        static void Collect<T>(Transform node, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (var child in node.children) Collect(child, found, includeInactive);
        }
    }

    /// <summary>Keeps Unity's rectangle fields; offsets and rect are derived from anchors, pivot,
    /// position and size the way Unity derives them.</summary>
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        Vector2 ParentSize => parent is RectTransform rect ? new Vector2(rect.rect.width, rect.rect.height) : Vector2.zero;
        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var stretch = Vector2.Scale(ParentSize, anchorMax - anchorMin);
            if (axis == Axis.Horizontal) sizeDelta.x = size - stretch.x;
            else sizeDelta.y = size - stretch.y;
        }
    }

    public class CanvasGroup : Behaviour { public float alpha = 1f; }

    public static class Debug
    {
        public static void LogException(Exception error) => Console.Error.WriteLine(error);
    }

    /// <summary>
    /// A fixed string here; Unity returns the version set for the build.
    /// </summary>
    public static class Application { public static string version = "0.8.071"; }

    /// <summary>
    /// Fixed numbers here; Unity reports the current window or display resolution.
    /// </summary>
    public static class Screen { public static int width = 1920, height = 1080; }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }

        /// <summary>The host's frame loop: advances the clock, sends Update and LateUpdate to every
        /// active behaviour, then carries out the frame's Destroy calls.</summary>
        public static void Step(float seconds)
        {
            // No Start, FixedUpdate or coroutines run here; Unity calls Start once before a
            // behaviour's first Update.
            frameCount++;
            unscaledTime += seconds;
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in GameObject.all.ToArray().SelectMany(g => g.components.OfType<Behaviour>().ToArray()))
                    if (behaviour.isActiveAndEnabled) behaviour.Send(message);
            Object.DestroyPending();
        }
    }

    public static class Resources
    {
        /// <summary>Assets by path; the game stand-in registers its prefabs here.</summary>
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var asset) ? asset as T : null;
    }

    public static class JsonUtility
    {
        /// <summary>Public fields only, as Unity serializes them, with enums as numbers.</summary>
        sealed class FieldsOnly : DefaultContractResolver
        {
            /// <summary>
            /// Private [SerializeField] fields are left out here, unlike Unity; Newtonsoft also
            /// takes dictionaries and top-level arrays and keeps null nested objects null, where
            /// Unity's JsonUtility writes default instances.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(f => !f.IsDefined(typeof(NonSerializedAttribute))).Cast<MemberInfo>().ToList();
        }

        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly() };
        public static string ToJson(object value) => JsonConvert.SerializeObject(value, Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 down => new Vector2(0f, -1f);
        public static Vector2 left => new Vector2(-1f, 0f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        /// <summary>
        /// Exact comparison here; Unity's == counts two vectors equal when the squared distance
        /// between them is below 1e-10.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object other) => other is Vector2 v && this == v;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 one => new Vector4(1f, 1f, 1f, 1f);
        public static Vector4 operator *(Vector4 a, float d) => new Vector4(a.x * d, a.y * d, a.z * d, a.w * d);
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
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        /// <summary>
        /// Nothing clamps a channel outside 0..1 before the byte cast here, unlike Unity, which
        /// clamps each channel first.
        /// </summary>
        public static implicit operator Color32(Color c) =>
            new Color32((byte)Math.Round(c.r * 255), (byte)Math.Round(c.g * 255), (byte)Math.Round(c.b * 255), (byte)Math.Round(c.a * 255));
    }

    public struct RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Min(params float[] values) => values.Min();
        /// <summary>
        /// Near zero this tolerance is 1e-6, far looser than Unity's, which for small values falls
        /// to eight times the smallest float.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header; the pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            // JPG data is rejected and markNonReadable ignored here; Unity's LoadImage also
            // accepts JPG and decodes the pixels.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.width = Read(16);
            texture.height = Read(20);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border, name = "" };
    }
}
