// Stand-in for Unity's object model (UnityEngine): objects that compare equal to null once destroyed,
// game objects with their components and hierarchy, behaviours and coroutines. The frame loop that
// drives them is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed, keep;

        // Unity's rule: a destroyed object compares equal to null.
        static bool Gone(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return this == other as Object; }
        public override int GetHashCode() { return base.GetHashCode(); }

        // Destroyed at the end of the frame.
        public static void Destroy(Object o) { if (!Gone(o)) Engine.Doomed.Add(o); }

        public static void DestroyImmediate(Object o) { if (!Gone(o)) o.Dispose(); }

        public static void DontDestroyOnLoad(Object o)
        {
            var g = o as GameObject ?? (o as Component)?.gameObject;
            // Marks the root of whatever tree holds the object, where Unity applies
            // DontDestroyOnLoad only to root objects and their components and warns for anything
            // deeper.
            if (g != null) g.transform.root.gameObject.keep = true;
        }

        /// <summary>
        /// The copy keeps the original's name, where Unity's Instantiate appends "(Clone)" to it.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent) { return Copier.Copy(original, parent); }

        internal virtual void Dispose() { destroyed = true; }

        internal virtual Object Clone() { return (Object)MemberwiseClone(); }
    }

    public enum PrimitiveType { Sphere, Cylinder, Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public int layer;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Objects.Add(this);
        }

        internal GameObject(string name, bool active) : this(name) { this.active = active; }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            // Going inactive sends no message here, where Unity calls OnDisable on each behaviour
            // that stops being active.
            active = value;
            // Behaviours under an object that becomes active wake now.
            if (activeInHierarchy)
                foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true)) Engine.Wake(behaviour);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.Attached();
            if (c is MonoBehaviour && activeInHierarchy) Engine.Wake((MonoBehaviour)c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T && !c.destroyed) return c as T;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T && !c.destroyed) found.Add(c as T);
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        // A unit primitive with its mesh, renderer and collider, as Unity makes them.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
            // A plain Collider is added for every shape, where Unity adds a SphereCollider,
            // CapsuleCollider or BoxCollider to match the primitive.
            g.AddComponent<Collider>();
            return g;
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.Dispose();
            foreach (var c in components.ToArray()) c.Dispose();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            Engine.Objects.Remove(this);
            base.Dispose();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public new string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        // What a component that needs another adds with itself.
        internal virtual void Attached() { }

        internal override void Dispose()
        {
            if (destroyed) return;
            gameObject.components.Remove(this);
            base.Dispose();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && !destroyed && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine runs to its first yield at once, as in Unity, but it starts even on an
            // inactive game object, where Unity logs an error and starts nothing.
            var running = new Coroutine(routine, this);
            Engine.Routines.Add(running);
            running.Resume();
            return running;
        }

        // Unity's messages, found by name on the class: Awake, Start, Update and the rest.
        internal void Call(string message)
        {
            MethodInfo method;
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out method))
                messages[key] = method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            if (awoken) Call("OnDestroy");
            base.Dispose();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    // A running coroutine: resumed by the frame loop once what it waits for is done.
    public sealed class Coroutine : YieldInstruction
    {
        readonly IEnumerator routine;
        internal readonly MonoBehaviour owner;
        internal bool done;
        object waiting;
        int since;
        float until;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner) { this.routine = routine; this.owner = owner; }

        internal bool Ready
        {
            get
            {
                if (waiting is Coroutine) return ((Coroutine)waiting).done;
                if (waiting is WaitForSecondsRealtime) return Time.realtimeSinceStartup >= until;
                if (waiting is AsyncOperation && !((AsyncOperation)waiting).isDone) return false;
                // Anything else, null among them, waits for the next frame.
                return Time.frameCount > since;
            }
        }

        internal void Resume()
        {
            try { done = !routine.MoveNext(); }
            catch (Exception e) { done = true; Debug.LogException(e); }
            if (done) return;
            waiting = routine.Current;
            since = Time.frameCount;
            if (waiting is WaitForSecondsRealtime) until = Time.realtimeSinceStartup + ((WaitForSecondsRealtime)waiting).seconds;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public Transform root { get { return parent == null ? this : parent.root; } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var own = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? own : parent.localToWorldMatrix * own;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }

        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public void SetPositionAndRotation(Vector3 at, Quaternion turned) { position = at; rotation = turned; }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public Vector3 InverseTransformVector(Vector3 v) { return worldToLocalMatrix.MultiplyVector(v); }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 at = position, scale = lossyScale;
            Quaternion turned = rotation;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            if (!worldPositionStays) return;
            position = at;
            rotation = turned;
            Vector3 above = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / above.x, scale.y / above.y, scale.z / above.z);
        }

        // A transform goes only with its game object.
        internal override void Dispose() { if (gameObject.destroyed) base.Dispose(); }
    }

    // Object.Instantiate: copies a game object with its children and components, and points the
    // references inside the copy at the copies.
    static class Copier
    {
        public static GameObject Copy(GameObject original, Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            var made = CopyTree(original, parent, copies);
            foreach (var copy in copies.Values)
                if (copy is Component && !(copy is Transform)) Repoint(copy, copies);
            foreach (var copy in copies.Values)
                if (copy is MonoBehaviour && ((Component)copy).gameObject.activeInHierarchy) Engine.Wake((MonoBehaviour)copy);
            return made;
        }

        static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(original.name, original.activeSelf) { layer = original.layer };
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var c in original.components)
            {
                if (c is Transform) continue;
                // This clone copies every field, private and unserialized ones included, where
                // Unity's Instantiate carries over only the fields it serializes.
                var twin = (Component)c.Clone();
                twin.gameObject = copy;
                if (twin is MonoBehaviour) ((MonoBehaviour)twin).awoken = ((MonoBehaviour)twin).started = false;
                copy.components.Add(twin);
                copies[c] = twin;
            }
            foreach (var child in original.transform.children) CopyTree(child.gameObject, copy.transform, copies);
            return copy;
        }

        // Fields holding an object of the original tree, or an array of them, now hold the copy's; a
        // list or a table is copied, so the copy's state is its own.
        static void Repoint(Object copy, Dictionary<Object, Object> copies)
        {
            for (var type = copy.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(copy);
                    Object twin;
                    if (value is Object && copies.TryGetValue((Object)value, out twin)) field.SetValue(copy, twin);
                    else if (value is Array && typeof(Object).IsAssignableFrom(field.FieldType.GetElementType()))
                    {
                        var items = (Array)((Array)value).Clone();
                        for (int i = 0; i < items.Length; i++)
                            if (items.GetValue(i) is Object && copies.TryGetValue((Object)items.GetValue(i), out twin)) items.SetValue(twin, i);
                        field.SetValue(copy, items);
                    }
                    else if (value is ICollection && !(value is Array)) field.SetValue(copy, Activator.CreateInstance(value.GetType(), value));
                }
        }
    }
}
