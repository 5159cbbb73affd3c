// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events): the members the
// plug-ins call, plus what the host's part needs to drive them. It renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        private bool destroyed;

        public virtual string name { get => this.objectName; set => this.objectName = value; }

        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject go) go.transform.parent = null;
        }

        /// <summary>
        /// Only this conversion sees Destroy, so obj == null stays false for a destroyed object
        /// here, while Unity's == reports it as null.
        /// </summary>
        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => this.gameObject.transform;
        public override string name { get => this.gameObject.name; set => this.gameObject.name = value; }
        public T GetComponent<T>() => this.gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => this.gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            this.transform = (Transform)this.AddComponent(typeof(Transform));
        }

        public T AddComponent<T>() where T : Component => (T)this.AddComponent(typeof(T));

        // Runs the component's Awake, as the engine does.
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            this.components.Add(component);
            // Only Awake runs here; Unity also calls OnEnable after Awake and Start before the
            // component's first update.
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => this.components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = this.transform; t != null; t = t.parent)
            {
                T component = t.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            bool turnedOff = this.activeSelf && !value;
            this.activeSelf = value;
            // Only this object's own components get OnDisable, and turning the object back on
            // calls no OnEnable; Unity also disables the children's components and calls OnEnable
            // on reactivation.
            if (turnedOff) foreach (Component component in this.components.ToList()) Call(component, "OnDisable");
        }

        private static void Call(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);

        // Makes a component as its prefab would be loaded: each [SerializeField] field of a
        // GameObject or component type gets a new child object, named after the field.
        public static T LoadPrefab<T>(string name) where T : Component
        {
            T component = new GameObject(name).AddComponent<T>();
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                bool isComponent = typeof(Component).IsAssignableFrom(field.FieldType);
                if (!field.IsDefined(typeof(SerializeField)) || !(isComponent || field.FieldType == typeof(GameObject))) continue;
                GameObject child = new GameObject(field.Name);
                child.transform.parent = component.transform;
                field.SetValue(component, isComponent ? child.AddComponent(field.FieldType) : child);
            }
            return component;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent
        {
            get => this.parentTransform;
            // The localPosition is kept, so the world position changes; Unity's parent setter
            // keeps the world position instead.
            set
            {
                this.parentTransform?.children.Remove(this);
                this.parentTransform = value;
                value?.children.Add(this);
            }
        }

        public int childCount => this.children.Count;
        public Transform GetChild(int index) => this.children[index];

        // The host places root objects only.
        public Vector3 position
        {
            get => this.parent == null ? this.localPosition : this.parent.position + this.parent.rotation * this.localPosition;
            // Stores the value as localPosition without undoing the parent's offset, unlike Unity,
            // which converts the world position to a local one.
            set => this.localPosition = value;
        }

        public Vector3 forward => this.rotation * Vector3.forward;
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        public Vector3 normalized => this.magnitude > 1E-05f ? this * (1f / this.magnitude) : zero;
        public void Normalize() => this = this.normalized;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static float Angle(Vector3 from, Vector3 to)
        {
            float lengths = from.magnitude * to.magnitude;
            return lengths < 1E-15f ? 0f : (float)(Math.Acos(Math.Clamp(Dot(from, to) / lengths, -1f, 1f)) * 180.0 / Math.PI);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public override string ToString() => $"({this.x:0.##}, {this.y:0.##}, {this.z:0.##})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(axis, v);
            return v + q.w * t + Vector3.Cross(axis, t);
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public enum KeyCode
    {
        None, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        // The keys the host holds down.
        public static readonly HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => heldKeys.Contains(key);
    }

    public static class Time
    {
        // Set by the host.
        public static float time;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory and are lost when the program ends, whereas Unity writes them
        /// to disk.
        /// </summary>
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out object v) ? (int)v : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out object v) ? (string)v : defaultValue;
        public static void SetString(string key, string value) => values[key] = value;
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public class Sprite : Object
    {
    }

    public class Animator : Behaviour
    {
        public string playedState;
        public readonly HashSet<string> triggers = new HashSet<string>();
        public void Play(string stateName, int layer, float normalizedTime) => this.playedState = stateName;
        /// <summary>
        /// A trigger stays set until ResetTrigger; in Unity a transition that uses a trigger also
        /// clears it.
        /// </summary>
        public void SetTrigger(string name) => this.triggers.Add(name);
        public void ResetTrigger(string name) => this.triggers.Remove(name);
    }

    public class CapsuleCollider : Component
    {
        public float height = 2f;
        public Vector3 center;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => this.listeners.Add(call);
        public void RemoveAllListeners() => this.listeners.Clear();
        public void Invoke() => this.listeners.ToList().ForEach(call => call?.Invoke());
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text;
        public Color color = Color.white;
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Button : MonoBehaviour
    {
        public Events.UnityEvent onClick = new Events.UnityEvent();
    }

    public class Slider : MonoBehaviour
    {
        public float maxValue = 1f;
        /// <summary>
        /// A plain field with no clamping and no change event, so assigning it is the same as
        /// SetValueWithoutNotify; Unity's value setter clamps to the slider's range and raises
        /// onValueChanged.
        /// </summary>
        public float value;
        public void SetValueWithoutNotify(float input) => this.value = input;
    }

    public class InputField : MonoBehaviour
    {
        public string text;
        public void SetTextWithoutNotify(string input) => this.text = input;
    }
}
