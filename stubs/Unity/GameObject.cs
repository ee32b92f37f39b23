// Stand-in for the Unity engine's GameObject and Transform: a component list, an active flag and a
// parent/child hierarchy with local and world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's GameObject, Transform and Scene. Each object keeps its own component list,
    /// an active flag and a transform whose parent and children form the hierarchy. Activation
    /// changes, added components and cloned hierarchies pass Awake, OnEnable and OnDisable to
    /// scripts through Engine.Send.
    /// </summary>
    public enum Space { World, Self }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        internal bool dontDestroy;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Always a default Scene in this stub, unlike Unity, which gives the scene the object
        /// belongs to. The Scene members below return fixed values either way.
        /// </summary>
        public Scene scene => default;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components != null && components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            Engine.Register(this);
            if (components != null)
                foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        private GameObject(bool bare) { }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) ActivationChanged(after);
        }
        internal void ActivationChanged(bool active)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (active)
                    {
                        if (!mb.awoken) { mb.awoken = true; Engine.Send(mb, "Awake"); }
                        if (mb.enabled && !mb.destroyed) Engine.Send(mb, "OnEnable");
                    }
                    else
                    {
                        if (mb.awoken && mb.enabled) Engine.Send(mb, "OnDisable");
                        foreach (Coroutine co in mb.coroutines.ToArray()) co.Stop();
                    }
                }
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.ActivationChanged(active);
        }

        private Component Attach(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                // A GameObject has one transform; asking for a RectTransform swaps the plain one.
                if (transform is RectTransform || type == typeof(Transform)) return transform;
                Transform old = transform;
                RectTransform rt = (RectTransform)Attach(type);
                components.Remove(rt);
                components[components.IndexOf(old)] = rt;
                rt.parentT = old.parentT; rt.children = old.children; rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
                if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
                foreach (Transform child in rt.children) child.parentT = rt;
                old.destroyed = true;
                transform = rt;
                return rt;
            }
            Component c = Attach(type);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.awoken = true;
                Engine.Send(mb, "Awake");
                if (mb.enabled && !mb.destroyed) Engine.Send(mb, "OnEnable");
            }
            return c;
        }
        internal void RemoveComponent(Component c) => components.Remove(c);

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren<Component>(false).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy && !IsActivePrefabPart(go)) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }
        /// <summary>
        /// Stand-in: a prefab is kept out of the world under an inactive, DontDestroyOnLoad root; a
        /// search in it judges activity from the prefab down, as Unity does for prefab assets.
        /// </summary>
        private static bool IsActivePrefabPart(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parentT)
            {
                if (t.parentT == null) return !t.gameObject.activeSelf && t.gameObject.dontDestroy && t != go.transform;
                if (!t.gameObject.activeSelf) return false;
            }
            return false;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>
        /// Compares the strings only, whereas Unity also reports an error when the tag is not
        /// defined.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public void SendMessage(string method, object value = null)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) Engine.Call(mb, method, value == null ? null : new[] { value });
        }
        public void BroadcastMessage(string method, object value = null)
        {
            SendMessage(method, value);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.BroadcastMessage(method, value);
        }

        /// <summary>
        /// Matches the whole name only, whereas Unity reads a name containing '/' as a path down
        /// the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public static GameObject FindWithTag(string tag) => Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.AllGameObjects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null);
            Engine.Unregister(this);
            transform.destroyed = true;
            destroyed = true;
        }

        internal static GameObject CloneHierarchy(GameObject source, Transform parent, Vector3? position, Quaternion? rotation, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CopyTree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in map.ToArray())
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            // Placement: under the parent (keeping local values), or at the position and rotation given.
            clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            if (clone.activeInHierarchy) clone.ActivationChanged(true);
            return clone;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            GameObject go = new GameObject(true);
            go.name = source.name;
            go._activeSelf = source._activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            foreach (Component c in source.components)
            {
                if (c.destroyed) continue;
                // A script is copied as the engine serializes it; the engine's own components whole.
                Component copy = Serialization.IsScript(c.GetType()) ? (Component)Serialization.CopyScript(c) : null;
                if (copy == null)
                {
                    copy = (Component)c.CloneShallow();
                    CopyCollections(copy);
                }
                copy.owner = go;
                copy.destroyed = false;
                if (copy is MonoBehaviour mb) { mb.awoken = false; mb.started = false; }
                go.components.Add(copy);
                map[c] = copy;
                if (c is Transform t)
                {
                    Transform tc = (Transform)copy;
                    tc.parentT = null;
                    tc.children = new List<Transform>();
                    go.transform = tc;
                }
            }
            Engine.Register(go);
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(go.transform, false);
            }
            return go;
        }

        // Lists, arrays, dictionaries and sets of a copied engine component are copied too, so a clone never
        // shares a mutable collection with its original; so are the plain [Serializable] class objects it
        // holds, member by member. (A script is copied by Serialization.)
        private static void CopyCollections(object copy, int depth = 0)
        {
            for (Type t = copy.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    object v = f.GetValue(copy);
                    if (v != null && depth < 4 && !(v is Object) && !v.GetType().IsValueType && v.GetType().IsSerializable && !(v is string)
                        && !(v is Array) && !(v is IList) && !(v is Delegate) && !v.GetType().IsGenericType)
                    {
                        object deep = MemberwiseCopy(v);
                        CopyCollections(deep, depth + 1);
                        f.SetValue(copy, deep);
                        continue;
                    }
                    if (v is Array a && f.FieldType.IsArray) f.SetValue(copy, a.Clone());
                    else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                        f.SetValue(copy, Activator.CreateInstance(v.GetType(), list));
                    else if (v != null && v.GetType().IsGenericType
                             && (v.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>) || v.GetType().GetGenericTypeDefinition() == typeof(HashSet<>)))
                        f.SetValue(copy, Activator.CreateInstance(v.GetType(), v, v.GetType().GetProperty("Comparer").GetValue(v)));
                }
        }

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object MemberwiseCopy(object v) => MemberwiseCloneMethod.Invoke(v, null);

        private static void Remap(Component c, Dictionary<object, object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out object mapped)) f.SetValue(c, mapped);
                    else if (v is Object[] arr)
                        for (int i = 0; i < arr.Length; i++)
                            if (arr[i] != null && map.TryGetValue(arr[i], out object m)) arr[i] = (Object)m;
                }
        }
    }

    public partial struct Scene
    {
        /// <summary>
        /// A fixed name, unlike Unity, which gives the scene's own name.
        /// </summary>
        public string name => "main";
        /// <summary>
        /// Always true here, so even the default Scene from GameObject.scene counts as valid. In
        /// Unity a default Scene is not valid.
        /// </summary>
        public bool IsValid() => true;
        public bool isLoaded => true;
        /// <summary>
        /// Roots are taken from every object Engine lists, with no check on dontDestroy. Unity
        /// leaves DontDestroyOnLoad objects out of a scene's roots.
        /// </summary>
        public GameObject[] GetRootGameObjects() => Engine.AllGameObjects().Where(g => g.transform.parent == null).ToArray();
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// A plain flag that nothing in this stub sets when the transform moves, whereas Unity sets
        /// it to true on any change.
        /// </summary>
        public bool hasChanged { get; set; }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position; Quaternion rot = rotation;
            bool before = owner != null && owner.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            bool after = owner != null && owner.activeInHierarchy;
            if (before != after && owner != null) owner.ActivationChanged(after);
        }
        public void SetSiblingIndex(int index)
        {
            // A root transform has no sibling order here: setting it is ignored and
            // GetSiblingIndex gives 0, while Unity orders root objects within their scene.
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Max(0, Math.Min(index, parentT.children.Count)), this);
        }
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (Transform c in children.ToArray()) c.SetParent(null); }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        /// <summary>
        /// Applies the parent chain as one rotation and a per-axis lossy scale, whereas Unity uses
        /// the full local-to-world matrix. The two differ when a rotated child sits under a
        /// non-uniformly scaled parent, where Unity's result can be skewed.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale;
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v + position) ;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void Translate(Vector3 d) => Translate(d, Space.Self);
        public void Translate(Vector3 d, Space space) => position += space == Space.World ? d : TransformDirection(d);
        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space space) => Rotate(Quaternion.Euler(euler), space);
        private void Rotate(Quaternion q, Space space) { if (space == Space.Self) localRotation = localRotation * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => Rotate(Quaternion.AngleAxis(angle, axis), Space.Self);
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position);
        public void LookAt(Vector3 worldPosition) { Vector3 d = worldPosition - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { Vector3 d = worldPosition - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, worldUp); }
    }
}
