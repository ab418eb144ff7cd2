// Stand-in for the Unity engine (UnityEngine): objects, game objects and components, the
// transform hierarchy, Instantiate, Awake and Start, coroutines and the host's frame loop. Only
// the members that the mod and the rest of the stand-in call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model with reflection: Instantiate copies a hierarchy, then its
    /// serialized fields, and wakes it; a component gets Awake once its object is active in the
    /// hierarchy and then waits for Start; Frames.Advance runs the waiting Start calls and steps
    /// coroutines. Unlike Unity, there is no enabled flag, and Update, OnEnable and OnDisable are
    /// never sent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object is false and equals null, as in the engine.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a && !b || ReferenceEquals(a, b) && a;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Copy(original, null, out var root);
            root.transform.SetPositionAndRotation(position, rotation);
            root.Wake();
            return copy;
        }

        /// <summary>
        /// instantiateInWorldSpace is ignored, so the copy always keeps the original's local
        /// placement under parent. When it is true, Unity keeps the original's world placement
        /// instead.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var copy = Copy(original, parent, out var root);
            root.Wake();
            return copy;
        }

        // The copy keeps the original's local placement under its new parent.
        private static T Copy<T>(T original, Transform parent, out GameObject root) where T : Object
        {
            var source = original as GameObject ?? (original as Component)!.gameObject;
            var copies = new Dictionary<Object, Object>();
            root = source.CopyHierarchy(copies);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in copies.ToArray())
                if (from is Component component && component is not Transform)
                    Serialization.CopyFields(component, (Component)to, copies);
            root.transform.Attach(parent);
            return (T)copies[original];
        }

        public static void DestroyImmediate(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                gameObject.transform.Attach(null);
                foreach (var component in gameObject.components.Skip(1).Reverse().ToArray()) component.Remove();
                gameObject.transform.destroyed = true;
            }
            else if (target is Transform transform) throw new InvalidOperationException("Destroying the transform component is not allowed.");
            else ((Component)target).Remove();
            target.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is not { } parent || parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating only clears the flag here: coroutines keep running and no OnDisable or
        /// OnEnable is sent. Unity stops the object's coroutines when it is deactivated and sends
        /// those messages.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, nonPublic: true)!;
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) component.Awaken();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.Subtree().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        // Copies this object and its children with every component, mapping each original to its
        // copy; fields are copied afterwards, once every copy exists.
        internal GameObject CopyHierarchy(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { layer = layer, active = active };
            copies[this] = copy;
            Transform from = transform, to = copy.transform;
            copies[from] = to;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            foreach (var component in components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), nonPublic: true)!;
                clone.gameObject = copy;
                copy.components.Add(clone);
                copies[component] = clone;
            }
            foreach (Transform child in from.children)
                child.gameObject.CopyHierarchy(copies).transform.Attach(to);
            return copy;
        }

        // Runs Awake on every component that is now active in the scene and has not woken yet.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var component in components.ToArray()) component.Awaken();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }
    }

    public class Component : Object
    {
        private bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Inactive objects are searched too, whereas Unity's overload without includeInactive
        /// skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var node = transform; node != null; node = node.parent)
                if (node.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }

        internal void Awaken()
        {
            if (awoken || destroyed) return;
            awoken = true;
            Messages.Send(this, "Awake");
            if (Messages.Has(this, "Start")) Frames.starting.Add(this);
        }

        internal void Remove()
        {
            if (awoken) Messages.Send(this, "OnDestroy");
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// The coroutine starts whatever activeInHierarchy is, unlike Unity, which refuses to start
        /// one on an inactive object and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            // The engine runs a new coroutine up to its first yield at once.
            if (coroutine.Step()) Frames.running.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new();

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // Runs until the next yield that waits a frame; false once the routine has ended. A
        // yielded IEnumerator runs to its end before the routine that yielded it goes on.
        internal bool Step()
        {
            // Any other yielded value, a Coroutine included, waits exactly one frame here. Unity
            // holds the caller until a yielded Coroutine has finished.
            while (stack.Count > 0 && owner)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator nested) stack.Push(nested);
                else return true;
            }
            return false;
        }
    }

    /// <summary>The host's frame loop: one Advance is one frame.</summary>
    public static class Frames
    {
        internal static readonly List<Component> starting = new();
        internal static readonly List<Coroutine> running = new();

        /// <summary>
        /// Only Start and coroutines run here, while Unity also sends Update and the other
        /// per-frame messages every frame.
        /// </summary>
        public static void Advance()
        {
            // Start runs before a component's first frame.
            var starts = starting.ToArray();
            starting.Clear();
            foreach (var component in starts)
                if (component) Messages.Send(component, "Start");
            var routines = running.ToArray();
            running.Clear();
            foreach (var routine in routines)
                if (routine.Step()) running.Add(routine);
        }
    }

    // The engine calls Awake, Start and OnDestroy by name, whatever their access.
    internal static class Messages
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static bool Has(Component component, string message) => Find(component.GetType(), message) != null;

        internal static void Send(Component component, string message) =>
            Find(component.GetType(), message)?.Invoke(component, null);

        private static MethodInfo Find(Type type, string message)
        {
            for (; type != null && type != typeof(Component); type = type.BaseType)
                if (type.GetMethod(message, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) is { } method) return method;
            return null;
        }
    }

    // Copies a component's serialized state as the engine's Instantiate does: public and
    // [SerializeField] fields, nested [Serializable] classes, arrays and lists by value, and
    // references to objects inside the copied hierarchy pointed at their copies.
    internal static class Serialization
    {
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> copies)
        {
            for (var type = from.GetType(); type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(Declared))
                    if (IsSerialized(field, type) && CanSerialize(field.FieldType))
                        field.SetValue(to, Copy(field.GetValue(from), copies));
        }

        // Fields of the engine's own components are its serialized state; others need to be
        // public or [SerializeField].
        private static bool IsSerialized(FieldInfo field, Type owner) =>
            !field.IsNotSerialized && !field.IsInitOnly &&
            (field.IsPublic || field.IsDefined(typeof(SerializeField)) || owner.Namespace == "UnityEngine" && owner.Assembly == typeof(Object).Assembly);

        // Other types (dictionaries, delegates, interfaces) are not serialized and keep the
        // copy's own initial value.
        private static bool CanSerialize(Type type) =>
            type.IsArray ? CanSerialize(type.GetElementType()!)
            : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? CanSerialize(type.GetGenericArguments()[0])
            : type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || type.IsClass && (type.Attributes & TypeAttributes.Serializable) != 0 && !type.IsGenericType;

        /// <summary>
        /// A null field of a [Serializable] class stays null in the copy, whereas Unity's
        /// serializer gives such a field a new instance.
        /// </summary>
        private static object Copy(object value, Dictionary<Object, Object> copies)
        {
            switch (value)
            {
                case null: return null;
                case Object reference: return copies.TryGetValue(reference, out var copy) ? copy : reference;
                case string or Enum: return value;
                case Array array:
                    var result = Array.CreateInstance(array.GetType().GetElementType()!, array.Length);
                    for (var index = 0; index < array.Length; index++) result.SetValue(Copy(array.GetValue(index), copies), index);
                    return result;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copiedList = (IList)Activator.CreateInstance(value.GetType())!;
                    foreach (var item in list) copiedList.Add(Copy(item, copies));
                    return copiedList;
            }
            var type = value.GetType();
            if (type.IsPrimitive) return value;
            var clone = type.IsValueType ? value : Activator.CreateInstance(type, nonPublic: true)!;
            for (var declaring = type; declaring != null && declaring != typeof(object) && declaring != typeof(ValueType); declaring = declaring.BaseType)
                foreach (var field in declaring.GetFields(Declared))
                    if (!field.IsNotSerialized && (field.IsPublic || type.IsValueType || field.IsDefined(typeof(SerializeField))) && CanSerialize(field.FieldType))
                        field.SetValue(clone, Copy(field.GetValue(value), copies));
            return clone;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent != null ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent != null ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent != null ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 lossyScale => parent != null ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent != null ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(localRotation) * ((parent != null ? parent.InverseTransformPoint(point) : point) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        internal void Attach(Transform parent)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        // The local placement is kept under the new parent.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored. When it is true, Unity changes the local values so
            // that the world placement stays as it was.
            Attach(parent);
            gameObject.Wake();
        }

        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
                if ((node = node.children.FirstOrDefault(child => child.name == part)) == null) return null;
            return node;
        }

        internal IEnumerable<Transform> Subtree() => children.SelectMany(child => child.Subtree()).Prepend(this);
    }
}
