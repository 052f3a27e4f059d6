// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour, coroutines) and the frame loop that KSP's Unity runs. Only what the plug-in and
// the example host call; destroyed objects compare equal to null, Destroy is deferred to the end
// of the frame, and private messages (Awake, Start, Update, OnGUI, OnDestroy) are found by
// reflection, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontSave = 52
    }

    public class Object
    {
        private static int nextInstanceId = 10000;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int instanceId;
        private string objectName = string.Empty;
        internal bool destroyed;

        public Object()
        {
            instanceId = nextInstanceId;
            nextInstanceId += 2;
            Live.Add(this);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? string.Empty; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null) return false;
            return this == o;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            FrameDriver.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>Clones an object; a GameObject or component is cloned with its whole hierarchy.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original as GameObject ?? ((original as Object) is Component ? ((Component)(Object)original).gameObject : null);
            if (sourceRoot == null)
            {
                // A clone that is not a GameObject or component keeps the source's name here,
                // where Unity's Instantiate appends "(Clone)" to the name of any object it
                // instantiates.
                return (T)original.CloneAsset();
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = sourceRoot.CloneHierarchy(map);
            copy.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                Component component = pair.Value as Component;
                if (component != null) component.RemapReferences(map);
            }
            copy.transform.SetParent(parent, worldPositionStays);
            copy.RunPendingAwake();
            return (T)map[original];
        }

        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseCloneWithNewId();
            return copy;
        }

        private object MemberwiseCloneWithNewId()
        {
            Object copy = (Object)Activator.CreateInstance(GetType(), true);
            foreach (FieldInfo field in AllFields(GetType()))
            {
                if (field.Name == "instanceId" && field.DeclaringType == typeof(Object)) continue;
                field.SetValue(copy, field.GetValue(this));
            }
            return copy;
        }

        internal static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsInitOnly) yield return field;
                }
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Live.ToArray())
            {
                T t = o as T;
                if (t == null || o.destroyed) continue;
                Component c = o as Component;
                GameObject g = o as GameObject ?? (c != null ? c.gameObject : null);
                if (g != null && !g.activeInHierarchy) continue;
                result.Add(t);
            }
            return result.ToArray();
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Object.Live.ToArray())
            {
                T t = o as T;
                if (t != null && !o.destroyed) result.Add(t);
            }
            return result.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject(string name) : this(name, new Type[0])
        {
        }

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            bool rect = Array.IndexOf(componentTypes, typeof(RectTransform)) >= 0;
            Transform t = rect ? new RectTransform() : new Transform();
            t.gameObject = this;
            components.Add(t);
            foreach (Type type in componentTypes)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return activeSelfValue; } }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelfValue) return false;
                }
                return !destroyed;
            }
        }

        public void SetActive(bool value)
        {
            activeSelfValue = value;
            if (activeInHierarchy) RunPendingAwake();
        }

        /// <summary>Awake runs for components added while the object was inactive once it becomes active.</summary>
        internal void RunPendingAwake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null && !mb.awoken && !mb.destroyed) mb.RunAwake();
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.RunPendingAwake();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform)) return transform;
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                FrameDriver.Behaviours.Add(mb);
                if (activeInHierarchy) mb.RunAwake();
            }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
            {
                T t = c as T;
                if (t != null && !c.destroyed) return t;
            }
            return null;
        }

        public T[] GetComponents<T>() where T : class
        {
            var result = new List<T>();
            foreach (Component c in components)
            {
                T t = c as T;
                if (t != null && !c.destroyed) result.Add(t);
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>Depth first, this object first, as Unity orders them.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result) where T : class
        {
            if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            result.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, result);
        }

        /// <summary>
        /// Parents are searched whether or not their GameObjects are active, while Unity's
        /// GetComponentInParent without includeInactive returns only components on active
        /// GameObjects.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Transform t = transform;
            foreach (Transform child in t.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
            {
                if (!(c is Transform)) c.DestroyNow();
            }
            if (t.parent != null) t.parent.children.Remove(t);
            t.DestroyNow();
            base.DestroyNow();
        }

        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name);
            map[this] = copy;
            copy.layer = layer;
            copy.tag = tag;
            copy.activeSelfValue = activeSelfValue;
            copy.hideFlags = hideFlags;
            Transform t = transform;
            if (t is RectTransform)
            {
                var rect = new RectTransform();
                rect.gameObject = copy;
                copy.components[0] = rect;
            }
            Transform ct = copy.transform;
            ct.localPosition = t.localPosition;
            ct.localRotation = t.localRotation;
            ct.localScale = t.localScale;
            map[t] = ct;
            for (int i = 1; i < components.Count; i++)
            {
                Component source = components[i];
                if (source.destroyed) continue;
                Component c = (Component)Activator.CreateInstance(source.GetType(), true);
                // Every non-readonly field is copied, private and unserialized ones included,
                // while readonly fields keep whatever the constructor set; Unity's Instantiate
                // copies through serialization, so in Unity the fields it does not serialize start
                // from their defaults in the clone.
                foreach (FieldInfo field in AllFields(source.GetType()))
                {
                    if (field.DeclaringType == typeof(Object)) continue;
                    object value = field.GetValue(source);
                    // Listeners added at run time are not serialized, so a clone gets its own empty event.
                    if (value is Events.IUnityEvent) value = Activator.CreateInstance(value.GetType());
                    field.SetValue(c, value);
                }
                c.gameObject = copy;
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null)
                {
                    mb.ResetLifecycle();
                    FrameDriver.Behaviours.Add(mb);
                }
                copy.components.Add(c);
                map[source] = c;
            }
            foreach (Transform child in t.children)
            {
                GameObject childCopy = child.gameObject.CloneHierarchy(map);
                childCopy.transform.SetParent(ct, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject
        {
            get { return owner; }
            internal set { owner = value; }
        }

        public Transform transform { get { return owner != null ? owner.transform : null; } }

        public override string name
        {
            get { return owner != null ? owner.name : base.name; }
            set { if (owner != null) owner.name = value; else base.name = value; }
        }

        public T GetComponent<T>() where T : class { return owner.GetComponent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return owner.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) where T : class { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() where T : class { return owner.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() where T : class { return owner.GetComponentInParent<T>(); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            MonoBehaviour mb = this as MonoBehaviour;
            if (mb != null && mb.awoken) mb.Send("OnDestroy");
            if (owner != null && !(this is Transform)) owner.components.Remove(this);
            base.DestroyNow();
        }

        /// <summary>After Instantiate, references to objects inside the cloned hierarchy point at the clones.</summary>
        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            if (this is Transform) return;
            foreach (FieldInfo field in AllFields(GetType()))
            {
                if (field.DeclaringType == typeof(Object) || field.DeclaringType == typeof(Component)) continue;
                Object value = field.GetValue(this) as Object;
                Object mapped;
                if (!ReferenceEquals(value, null) && map.TryGetValue(value, out mapped)) field.SetValue(this, mapped);
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Matrix4x4 world = localToWorldMatrix;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays)
            {
                Matrix4x4 parentWorld = newParent != null ? newParent.localToWorldMatrix : Matrix4x4.identity;
                Quaternion parentRotation = newParent != null ? newParent.rotation : Quaternion.identity;
                Vector3 parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
                localPosition = parentWorld.inverse.MultiplyPoint3x4(new Vector3(world.m03, world.m13, world.m23));
                localRotation = Quaternion.Inverse(parentRotation) * worldRotation;
                localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
            }
            if (newParent != null && gameObject != null && gameObject.activeInHierarchy) gameObject.RunPendingAwake();
        }

        private static float Div(float a, float b)
        {
            return Mathf.Abs(b) < 1e-12f ? a : a / b;
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == other) return true;
            }
            return false;
        }

        /// <summary>
        /// Only direct children are compared by exact name; Unity's Transform.Find also takes a
        /// slash-separated path such as "a/b" and walks down it, which this stub does not.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (Transform child in children)
            {
                if (child.name == childName) return child;
            }
            return null;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform != null ? parentTransform.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { Matrix4x4 m = localToWorldMatrix; return new Vector3(m.m03, m.m13, m.m23); }
            set { localPosition = parentTransform != null ? parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
        }

        public Quaternion rotation
        {
            get { return parentTransform != null ? parentTransform.rotation * localRotation : localRotation; }
            set { localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value; }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                return parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, s) : s;
            }
        }

        public Vector3 TransformPoint(Vector3 point) { return localToWorldMatrix.MultiplyPoint3x4(point); }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal bool Done;
        internal int LastFrame = -1;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();
        internal bool awoken;
        internal bool started;

        internal void ResetLifecycle()
        {
            awoken = false;
            started = false;
        }

        /// <summary>
        /// Only Awake is sent here; this stub never sends OnEnable or OnDisable, not after Awake,
        /// not from SetActive and not when enabled changes, whereas Unity sends OnEnable right
        /// after Awake and again on every re-enable.
        /// </summary>
        internal void RunAwake()
        {
            awoken = true;
            Send("Awake");
        }

        /// <summary>Calls a private or public instance method by name, as Unity sends its messages.</summary>
        internal void Send(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        internal static MethodInfo FindMessage(Type type, string message)
        {
            string key = type.FullName + "::" + message;
            MethodInfo method;
            if (Messages.TryGetValue(key, out method)) return method;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) break;
            }
            Messages[key] = method;
            return method;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = this, Routine = routine };
            FrameDriver.Advance(coroutine);
            if (!coroutine.Done) FrameDriver.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    /// <summary>
    /// The stand-in's player loop. The host calls Step once a frame: time advances by StepSeconds,
    /// then Start (for scripts that have not started), Update, coroutines waiting on the next frame,
    /// OnGUI, and at the end every pending Destroy.
    /// </summary>
    public static class FrameDriver
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        public static float StepSeconds = 0.02f;

        /// <summary>
        /// Of Unity's per-frame messages only Start, Update and OnGUI are sent, so FixedUpdate and
        /// LateUpdate never run, and OnGUI is sent once a frame, where Unity calls it once per GUI
        /// event, at least for layout and repaint.
        /// </summary>
        public static void Step()
        {
            Time.Advance(StepSeconds);
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (!mb.started && IsRunning(mb))
                {
                    mb.started = true;
                    mb.Send("Start");
                }
            }
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (mb.started && IsRunning(mb)) mb.Send("Update");
            }
            foreach (Coroutine c in Coroutines.ToArray()) Advance(c);
            Coroutines.RemoveAll(c => c.Done);
            GUIRecorder.BeginPass();
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (mb.started && IsRunning(mb)) mb.Send("OnGUI");
            }
            GUIRecorder.EndPass();
            FlushDestroys();
            Input.EndFrame();
        }

        /// <summary>Destroys what Destroy has queued, as Unity does at the end of a frame.</summary>
        public static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] pending = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object o in pending) o.DestroyNow();
            }
            Behaviours.RemoveAll(b => b.destroyed);
        }

        private static bool IsRunning(MonoBehaviour mb)
        {
            return !mb.destroyed && mb.awoken && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;
        }

        internal static void Advance(Coroutine c)
        {
            if (c.Done || c.LastFrame == Time.frameCount) return;
            c.LastFrame = Time.frameCount;
            if (c.Owner.destroyed || !c.Owner.gameObject.activeInHierarchy)
            {
                c.Done = true;
                return;
            }
            try
            {
                // Whatever the routine yields is ignored, so each yield waits exactly one frame; a
                // yielded WaitForSeconds, WaitForEndOfFrame or nested coroutine pauses one frame
                // here, where Unity waits for the time, the end of the frame or the nested
                // routine.
                if (!c.Routine.MoveNext()) c.Done = true;
            }
            catch (Exception ex)
            {
                c.Done = true;
                Debug.LogException(ex);
            }
        }
    }
}
