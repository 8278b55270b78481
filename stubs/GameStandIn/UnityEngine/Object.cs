// Stand-in for the Unity engine (UnityEngine.CoreModule): the object model that the plug-in
// and the host use. Objects live in a plain list; a destroyed object compares equal to null.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        internal bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public static void Destroy(Object obj)
        {
            // Destroys at once, whereas Unity defers destruction until the end of the current
            // frame.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else if (obj != null) obj.destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored; Unity sorts by instance ID when asked.
            return GameObject.All.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name ?? GetType().Name;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        /// <summary>Every live GameObject, in creation order (the scene).</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();

        public GameObject() : this("GameObject") { }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform { gameObject = this };
            Components.Add(t);
            transform = t;
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // No Awake or OnEnable runs here, whereas Unity's AddComponent calls them at once on
            // an active object.
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, found, includeInactive);
        }

        internal void RemoveComponent(Component c)
        {
            Components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyTree();
            transform.SetParent(null);
            foreach (var c in Components) c.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform parentTransform;

        /// <summary>
        /// Stored per transform and not moved with the parent, unlike Unity's world position.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Transform parent => parentTransform;
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent)
        {
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
        }
    }
}
