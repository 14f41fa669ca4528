// Stands in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform and RectTransform. The life cycle (Awake, Start, Update, OnDestroy) is run by Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        internal static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>A GameObject or Component goes at the end of the frame; anything else (a texture) at once.</summary>
        public static void Destroy(Object obj, float t = 0) => Engine.Destroy(obj);
        public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original);
        /// <summary>The first one in load order.</summary>
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>Active ones in the loaded scenes, in load order (the newest scene's last).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.AllObjects().OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal SceneData sceneData;
        internal bool active = true;

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool place)
        {
            this.name = name;
            transform = (Transform)Engine.Create(this, typeof(RectTransform));
            if (place) Engine.PlaceRoot(this);
        }

        /// <summary>Always a RectTransform: the app is all UI.</summary>
        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentT is null ? sceneData != null : transform.parentT.gameObject.activeInHierarchy);
        internal GameObject root => transform.parentT is null ? this : transform.parentT.gameObject.root;
        public Scene scene => new Scene(root.sceneData);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Engine.Activate(this);
        }

        /// <summary>Adds the component when it is missing: what the prefabs would carry is made on first use.</summary>
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in comps) if (type.IsInstanceOfType(c)) return c;
            return type.IsAbstract || !typeof(Component).IsAssignableFrom(type) ? null : AddComponent(type);
        }
        /// <summary>The components it carries now (nothing is added).</summary>
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Engine.AddComponent(this, type);

        /// <summary>Calls the method by name, at any access level, on each script of this object.</summary>
        public void SendMessage(string methodName, object value = null) => Engine.SendMessage(this, methodName, value);
        public static GameObject Find(string name) => Engine.Find(name);
    }

    public class Component : Object
    {
        internal bool awoken, started;
        internal int awakeFrame;

        protected Component() { gameObject = Engine.creating; }

        public GameObject gameObject { get; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public void SendMessage(string methodName, object value = null) => gameObject.SendMessage(methodName, value);
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs to the first yield now, then steps once a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public static void print(object message) => Debug.Log(message);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame;
        internal bool done;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentT;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);
        public Vector3 eulerAngles { get; set; }
        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>Position on the screen: the parents' local positions added up (no rotation or scale).</summary>
        public Vector3 position
        {
            get => parentT is null ? localPosition : parentT.position + localPosition;
            set => localPosition = parentT is null ? value : value - parentT.position;
        }

        public void Rotate(Vector3 eulers)
        {
            var e = eulerAngles + eulers;
            eulerAngles = new Vector3(Wrap(e.x), Wrap(e.y), Wrap(e.z));
        }
        static float Wrap(float a) => ((a % 360) + 360) % 360;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var go = gameObject;
            var world = position;
            bool was = go.activeInHierarchy;
            var scene = go.root.sceneData;
            if (parentT is null) Engine.RemoveRoot(go); else parentT.children.Remove(this);
            parentT = p;
            if (p is null) Engine.PlaceRoot(go, scene); else p.children.Add(this);
            if (worldPositionStays) position = world;
            if (!was && go.activeInHierarchy) Engine.Activate(go);
        }

        /// <summary>The children, as they are when the loop starts.</summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal virtual void CopyFrom(Transform t)
        {
            localPosition = t.localPosition;
            localScale = t.localScale;
            eulerAngles = t.eulerAngles;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            sizeDelta = ((RectTransform)t).sizeDelta;
        }
    }
}
