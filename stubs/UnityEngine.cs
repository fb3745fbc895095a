// Stand-in for the Unity engine, which cannot run here: only the members that the plug-in and the
// example host call. The host sets Time and Input and calls Awake and Update through SendMessage, as
// Unity's player loop would. Nothing is rendered: lights, renderers and materials only hold values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private bool _destroyed;

        public string name;

        public int GetInstanceID() => _id;

        /// <summary>Immediate rather than at the end of the frame; a GameObject takes its components and children along.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is Component component) component.gameObject.Components.Remove(component);
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, true);
                foreach (Component c in go.Components.ToArray())
                {
                    c._destroyed = true;
                    if (c is Transform t) foreach (Transform child in t.Children.ToArray()) Destroy(child.gameObject);
                }
            }
            obj._destroyed = true;
        }

        // Unity's null check: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a._destroyed, bNull = (object)b == null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Equals is plain reference identity here, while Unity's Equals applies the same
        /// destroyed-equals-null rule as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];

        /// <summary>
        /// No Awake runs here; Unity runs Awake at once for a component added to an active
        /// GameObject.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in Components) if (c is T) return (T)c;
            return null;
        }

        /// <summary>Calls the named method, public or not, on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            // A missing receiver goes unreported here, whereas Unity's default RequireReceiver
            // option logs an error.
            foreach (Component c in Components.ToArray())
            {
                MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                if (m != null) m.Invoke(c, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>() where T : Component
        {
            var found = new List<T>();
            foreach (Component c in gameObject.Components) if (c is T) found.Add((T)c);
            foreach (Transform child in transform.Children) found.AddRange(child.GetComponentsInChildren<T>());
            return found.ToArray();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;

        /// <summary>
        /// Only the parents' offsets are added; Unity also applies their rotation and scale.
        /// </summary>
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parent != null) parent.Children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.Children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class MonoBehaviour : Component { }

    public enum LightType { Point }

    public class Light : Component
    {
        public LightType type;
        public Color color;
        public float range;
        public float intensity;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(string name) { this.name = name; }
        public Material(Material source) : this(source.name) { _colors = new Dictionary<string, Color>(source._colors); }

        public bool HasProperty(string property) => _colors.ContainsKey(property);
        public Color GetColor(string property) => _colors[property];
        public void SetColor(string property, Color value) => _colors[property] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        public void SetColor(string property, Color value) => Colors[property] = value;
        public Color GetColor(string property) => Colors.TryGetValue(property, out Color c) ? c : default(Color);
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private Dictionary<string, Color> _block;

        /// <summary>As in Unity, the getter hands out a copy of the array.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public bool HasPropertyBlock() => _block != null;

        /// <summary>Null clears the renderer's block.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) =>
            _block = block == null ? null : new Dictionary<string, Color>(block.Colors);

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Colors.Clear();
            if (_block != null) foreach (var kv in _block) dest.Colors[kv.Key] = kv.Value;
        }
    }

    public enum AnimatorControllerParameterType { Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public struct AnimatorStateInfo
    {
        public int tagHash;
    }

    /// <summary>
    /// A trigger that the animator has enters a state tagged with the trigger's name for the
    /// trigger's length; a trigger it lacks does nothing. There are no transitions.
    /// </summary>
    public class Animator : Component
    {
        private readonly Dictionary<string, float> _triggers = new Dictionary<string, float>();
        private int _stateTag;
        private float _stateEnds;

        /// <summary>Host-side setup, standing in for the animator controller asset.</summary>
        public void AddTrigger(string trigger, float seconds) => _triggers[trigger] = seconds;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                foreach (string t in _triggers.Keys)
                    list.Add(new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger });
                return list.ToArray();
            }
        }

        public void SetTrigger(string trigger)
        {
            if (!_triggers.TryGetValue(trigger, out float seconds)) return;
            _stateTag = StringToHash(trigger);
            _stateEnds = Time.time + seconds;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { tagHash = Time.time < _stateEnds ? _stateTag : 0 };

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();

        /// <summary>
        /// These hashes need not equal Unity's; tags still match because every hash in this code
        /// comes from this one function.
        /// </summary>
        public static int StringToHash(string name)
        {
            int hash = 17;
            foreach (char ch in name) hash = unchecked(hash * 31 + ch);
            return hash;
        }
    }

    /// <summary>Set by the host each frame.</summary>
    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        /// <summary>The keys that went down this frame; the host fills and clears it.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);

        /// <summary>
        /// t is not clamped here; Unity's Color.Lerp clamps it to 0..1.
        /// </summary>
        public static Color Lerp(Color from, Color to, float t) =>
            new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t,
                from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Abs(float f) => Math.Abs(f);
    }
}
