// Stands in for the engine's player loop and scene manager: scene loading, the life cycle (Awake,
// Start, Update, OnDestroy), coroutines, Destroy at the end of the frame, and task continuations run
// on the loop's thread. The host drives it (RegisterScene, RunFrame, Pending).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        public string name;
        public readonly List<GameObject> roots = new List<GameObject>();
        public MonoBehaviour controller;
        public bool unloading;
    }

    public class AsyncOperation
    {
        static readonly List<AsyncOperation> all = new List<AsyncOperation>();
        volatile bool done;

        /// <summary>Until it is done the host's frame loop counts it as pending.</summary>
        public AsyncOperation() { lock (all) all.Add(this); }

        public bool isDone { get => done; internal set => done = value; }
        /// <summary>
        /// A handler added after completion is kept but never called here, while Unity calls such a
        /// handler at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            isDone = true;
            var handlers = completed;
            completed = null;
            if (handlers == null) return;
            foreach (Action<AsyncOperation> h in handlers.GetInvocationList()) Engine.Try(() => h(this));
        }

        internal static bool AnyPending() { lock (all) { all.RemoveAll(o => o.done); return all.Count > 0; } }
        internal static void Clear() { lock (all) all.Clear(); }
    }

    public static class Engine
    {
        [ThreadStatic] internal static GameObject creating;
        static readonly List<SceneData> scenes = new List<SceneData>();
        static readonly Dictionary<string, (Type type, Action<MonoBehaviour> setup)> registry = new Dictionary<string, (Type, Action<MonoBehaviour>)>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op, int frame)> loads = new List<(string, LoadSceneMode, AsyncOperation, int)>();
        static readonly List<(SceneData scene, AsyncOperation op)> unloads = new List<(SceneData, AsyncOperation)>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Component> startQueue = new List<Component>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly LoopScheduler scheduler = new LoopScheduler();
        static SceneData constructing;
        static readonly HashSet<Type> filling = new HashSet<Type>();

        /// <summary>Forgets every scene, object, queued task and registration (a new session starts).</summary>
        public static void Reset()
        {
            scenes.Clear(); registry.Clear(); loads.Clear(); unloads.Clear(); destroyQueue.Clear();
            coroutines.Clear(); startQueue.Clear(); scheduler.Clear(); AsyncOperation.Clear();
            constructing = null;
            Time.time = 0; Time.frameCount = 0;
            Input.mousePosition = Vector3.zero;
            DeviceInput.PickedFile = null;
        }

        /// <summary>A scene name and the controller its root object carries; setup stands for what the scene file holds.</summary>
        public static void RegisterScene(string name, Type controller, Action<MonoBehaviour> setup = null) => registry[name] = (controller, setup);

        public static IReadOnlyList<Scene> LoadedScenes => scenes.Select(s => new Scene(s)).ToList();
        public static MonoBehaviour ControllerOf(Scene scene) => scene.data?.controller;

        /// <summary>Keeps an object out of every scene, like a prefab asset: it is only instantiated.</summary>
        public static void MakeAsset(GameObject go)
        {
            if (go.transform.parentT is null) RemoveRoot(go); else go.transform.parentT.children.Remove(go.transform);
            go.transform.parentT = null;
        }

        /// <summary>Moves the clock, e.g. while a button is held.</summary>
        public static void AdvanceTime(float seconds) => Time.time += seconds;

        /// <summary>Scene loads, unloads, destroys, coroutines, Start calls, queued continuations or operations not done.</summary>
        public static bool Pending =>
            loads.Count > 0 || unloads.Count > 0 || destroyQueue.Count > 0 || coroutines.Count > 0 || scheduler.Count > 0
            || startQueue.Any(c => !c.destroyed && c.gameObject.activeInHierarchy) || AsyncOperation.AnyPending();

        /// <summary>Runs the action as a task of the loop's scheduler, then every task queued to it.</summary>
        public static void RunOnLoop(Action action)
        {
            new Task(() => Try(action)).Start(scheduler);
            scheduler.Drain();
        }

        public static void RunFrame() => RunOnLoop(Frame);

        static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            int f = Time.frameCount;
            foreach (var l in loads.Where(l => l.frame < f).ToList())
            {
                loads.Remove(l);
                Load(l.name, l.mode, l.op);
            }
            foreach (var c in startQueue.ToList())
            {
                if (c.destroyed) { startQueue.Remove(c); continue; }
                if (c.awakeFrame >= f || !c.gameObject.activeInHierarchy) continue;
                startQueue.Remove(c);
                c.started = true;
                if (Call(c, "Start") is IEnumerator e) StartCoroutine((MonoBehaviour)c, e);
            }
            // Update runs here whether or not the script is enabled, and no FixedUpdate or
            // LateUpdate is ever called; Unity skips disabled scripts and calls those two as well.
            foreach (var b in AllObjects().OfType<MonoBehaviour>().ToList())
                if (b.started && !b.destroyed && b.gameObject.activeInHierarchy) Call(b, "Update");
            foreach (var c in coroutines.ToList())
            {
                if (!Alive(c.owner) || !c.owner.gameObject.activeInHierarchy) c.done = true;
                if (c.done || c.frame >= f) continue;
                // Any yielded value other than an AsyncOperation or a Coroutine resumes on the
                // next frame, so a WaitForSeconds is not timed as it is in Unity.
                if (c.wait is AsyncOperation op ? op.isDone : c.wait is Coroutine w ? w.done : true) Step(c);
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var u in unloads.ToList())
            {
                unloads.Remove(u);
                foreach (var root in u.scene.roots.ToList()) DestroyTree(root);
                scenes.Remove(u.scene);
                u.op.Complete();
            }
            while (destroyQueue.Count > 0)
            {
                var list = destroyQueue.ToList();
                destroyQueue.Clear();
                foreach (var o in list) DestroyNow(o);
            }
        }

        static bool Alive(Object o) => Object.Alive(o);

        // ---- scenes

        internal static AsyncOperation RequestLoad(string name, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            loads.Add((name, mode, op, Time.frameCount));
            return op;
        }

        internal static AsyncOperation RequestUnload(SceneData scene)
        {
            // Unloading the only loaded scene is allowed here, whereas Unity refuses to unload the
            // last loaded scene.
            if (scene == null || scene.unloading || !scenes.Contains(scene)) throw new ArgumentException("Scene to unload is invalid");
            scene.unloading = true;
            var op = new AsyncOperation();
            unloads.Add((scene, op));
            return op;
        }

        internal static SceneData FindScene(string name) => scenes.LastOrDefault(s => s.name == name && !s.unloading);

        static void Load(string name, LoadSceneMode mode, AsyncOperation op)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in scenes.ToList()) { foreach (var root in s.roots.ToList()) DestroyTree(root); scenes.Remove(s); }
            var scene = new SceneData { name = name };
            scenes.Add(scene);
            constructing = scene;
            try
            {
                // An unregistered name gives an empty scene and a completed operation here; Unity
                // logs an error and loads nothing for a scene it cannot find.
                if (registry.TryGetValue(name, out var entry) && entry.type != null)
                {
                    var root = new GameObject(name.Substring(name.LastIndexOf('/') + 1));
                    scene.controller = (MonoBehaviour)AddComponent(root, entry.type);
                    entry.setup?.Invoke(scene.controller);
                }
            }
            catch (Exception e) { LogException(e); }
            finally { constructing = null; }
            foreach (var root in scene.roots.ToList()) Activate(root);
            op.Complete();
        }

        internal static void PlaceRoot(GameObject go, SceneData scene = null)
        {
            // Outside scene construction a new root joins the newest loaded scene here, whereas
            // Unity puts it in the active scene, which an additive load leaves unchanged.
            scene = scene ?? constructing ?? scenes.LastOrDefault(s => !s.unloading);
            go.sceneData = scene;
            scene?.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            go.sceneData?.roots.Remove(go);
            go.sceneData = null;
        }

        /// <summary>Active objects and their components, scene by scene in load order, depth first.</summary>
        internal static IEnumerable<Object> AllObjects()
        {
            foreach (var s in scenes.ToList())
                foreach (var root in s.roots.ToList())
                    foreach (var o in Walk(root)) yield return o;
        }

        static IEnumerable<Object> Walk(GameObject go)
        {
            if (!go.active) yield break;
            yield return go;
            foreach (var c in go.comps) yield return c;
            foreach (var t in go.transform.children)
                foreach (var o in Walk(t.gameObject)) yield return o;
        }

        internal static GameObject Find(string name)
        {
            for (int i = scenes.Count - 1; i >= 0; i--)
                foreach (var root in scenes[i].roots)
                {
                    var found = Walk(root).OfType<GameObject>().FirstOrDefault(g => g.name == name);
                    if (found != null) return found;
                }
            return null;
        }

        // ---- components

        internal static Component Create(GameObject go, Type type)
        {
            var saved = creating;
            creating = go;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                go.comps.Add(c);
                return c;
            }
            finally { creating = saved; }
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            var c = Create(go, type);
            // Unity fills no field when a component is added; here a script's null reference
            // fields get new child objects (see Fill).
            if (type.Assembly != typeof(Engine).Assembly) Fill(c);
            if (constructing == null && go.activeInHierarchy) Awaken(c);
            return c;
        }

        /// <summary>Serialized fields (public, or [SerializeField]) of the script types up to MonoBehaviour.</summary>
        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly) yield return f;
        }

        /// <summary>
        /// A null GameObject or Component field gets a child object named after the field, carrying that component,
        /// filled the same way (a field of a type already being filled, a cycle, stays null).
        /// </summary>
        static void Fill(Component c)
        {
            if (!filling.Add(c.GetType())) return;
            try
            {
                foreach (var f in SerializedFields(c.GetType()))
                {
                    var ft = f.FieldType;
                    if (ft != typeof(GameObject) && !typeof(Component).IsAssignableFrom(ft)) continue;
                    if (!(f.GetValue(c) is null) || ft.IsAbstract || filling.Contains(ft)) continue;
                    var go = new GameObject(f.Name, false);
                    go.transform.SetParent(c.transform, false);
                    f.SetValue(c, ft == typeof(GameObject) ? go : typeof(Transform).IsAssignableFrom(ft) ? go.transform : AddComponent(go, ft));
                }
            }
            finally { filling.Remove(c.GetType()); }
        }

        static void Awaken(Component c)
        {
            c.awoken = true;
            c.awakeFrame = Time.frameCount;
            if (!(c is MonoBehaviour)) return;
            // No OnEnable follows Awake here, unlike Unity, which calls OnEnable right after Awake
            // on an enabled script.
            Call(c, "Awake");
            startQueue.Add(c);
        }

        /// <summary>The object became active: its components that never woke get Awake.</summary>
        internal static void Activate(GameObject go)
        {
            if (constructing != null || !go.activeInHierarchy) return;
            foreach (var c in go.comps.ToList()) if (!c.awoken) Awaken(c);
            foreach (var t in go.transform.children.ToList()) Activate(t.gameObject);
        }

        internal static T Instantiate<T>(T original) where T : Object
        {
            var src = original as GameObject ?? (original as Component)?.gameObject ?? throw new ArgumentException("Only a GameObject or a Component can be instantiated");
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(src, map);
            clone.name = src.name + "(Clone)";
            foreach (var kv in map) if (kv.Key is Component && !(kv.Key is Transform)) CopyFields(kv.Key, kv.Value, map);
            PlaceRoot(clone);
            Activate(clone);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false) { active = src.active };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyFrom(src.transform);
            foreach (var c in src.comps)
            {
                if (c is Transform) continue;
                var n = Create(go, c.GetType());
                map[c] = n;
            }
            foreach (var t in src.transform.children)
            {
                var child = CloneTree(t.gameObject, map);
                child.transform.parentT = go.transform;
                go.transform.children.Add(child.transform);
            }
            return go;
        }

        /// <summary>
        /// Copies what the engine would serialize: the script's serialized fields (all fields of the engine's own
        /// components), with references into the original pointed at the clone's parts. Listeners added at run time
        /// are not serialized, so events start empty.
        /// </summary>
        static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            bool engine = src.GetType().Assembly == typeof(Engine).Assembly;
            var fields = engine ? AllFields(src.GetType()) : SerializedFields(src.GetType());
            foreach (var f in fields) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (var t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                // Each UnityEvent becomes a new empty one, so listeners set in the inspector are
                // lost too, whereas Unity's clone keeps those persistent listeners.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Delegate _: return null;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) list.Add(CopyValue(x, map));
                    return list;
                // A serializable class instance is shared with the original here, whereas Unity
                // gives the clone its own copy of such a field.
                default: return v;
            }
        }

        // ---- destroy

        internal static void Destroy(Object obj)
        {
            if (obj is null) return;
            if (obj is GameObject || obj is Component) { if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj); }
            else obj.destroyed = true;
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            // Destroying a Transform does nothing here; Unity refuses it with an error.
            if (o is GameObject go)
            {
                if (go.transform.parentT is null) RemoveRoot(go); else go.transform.parentT.children.Remove(go.transform);
                DestroyTree(go);
            }
            else if (o is Component c && !(c is Transform))
            {
                Kill(c);
                c.gameObject.comps.Remove(c);
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var c in go.comps.ToList()) Kill(c);
            foreach (var t in go.transform.children.ToList()) DestroyTree(t.gameObject);
            go.destroyed = true;
        }

        static void Kill(Component c)
        {
            if (c.destroyed) return;
            // Only OnDestroy is called; Unity calls OnDisable first on an enabled script.
            if (c.awoken && c is MonoBehaviour) Call(c, "OnDestroy");
            c.destroyed = true;
        }

        // ---- messages

        static MethodInfo FindMethod(Type type, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
                return methods[(type, name)] = m;
            }
        }

        /// <summary>Calls a message method (Awake, Start, Update, OnDestroy...) if the script has one; an exception is logged.</summary>
        static object Call(Component c, string name, object arg = null)
        {
            var m = FindMethod(c.GetType(), name);
            if (m == null) return null;
            object result = null;
            Try(() => result = m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg }));
            return result;
        }

        internal static void SendMessage(GameObject go, string name, object value)
        {
            bool received = false;
            foreach (var c in go.comps.OfType<MonoBehaviour>().ToList())
                if (FindMethod(c.GetType(), name) != null) { received = true; Call(c, name, value); }
            if (!received) Debug.LogError($"SendMessage {name} has no receiver!");
        }

        // ---- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        /// <summary>Runs to the next yield: null waits a frame, an AsyncOperation until it is done, an IEnumerator runs nested.</summary>
        static void Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool moved = false;
                if (!Try(() => moved = top.MoveNext())) { c.done = true; return; }
                if (!moved) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { c.stack.Push(inner); continue; }
                c.wait = top.Current;
                c.frame = Time.frameCount;
                return;
            }
            c.done = true;
        }

        // ---- errors

        /// <summary>Runs the action; an exception is printed like the engine's console and the loop goes on.</summary>
        internal static bool Try(Action action)
        {
            try { action(); return true; }
            catch (Exception e) { LogException(e); return false; }
        }

        internal static void LogException(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null) e = e.InnerException;
            var at = e.StackTrace?.Split('\n').Select(l => l.Trim()).FirstOrDefault();
            Console.WriteLine(e.GetType().Name + ": " + e.Message + (string.IsNullOrEmpty(at) ? "" : "\n  " + at));
        }

        /// <summary>
        /// The frame loop's scheduler: frames and commands run as its tasks, so a ContinueWith without a scheduler
        /// queues to it and runs on the loop's thread when the loop drains it.
        /// </summary>
        sealed class LoopScheduler : TaskScheduler
        {
            readonly ConcurrentQueue<Task> queue = new ConcurrentQueue<Task>();
            Thread loopThread;

            public int Count => queue.Count;
            public void Clear() { while (queue.TryDequeue(out _)) { } }
            public override int MaximumConcurrencyLevel => 1;
            protected override void QueueTask(Task task) => queue.Enqueue(task);
            protected override bool TryExecuteTaskInline(Task task, bool previouslyQueued) => Thread.CurrentThread == loopThread && TryExecuteTask(task);
            protected override IEnumerable<Task> GetScheduledTasks() => queue.ToArray();

            public void Drain()
            {
                loopThread = Thread.CurrentThread;
                for (int n = 0; n < 100000 && queue.TryDequeue(out var task); n++)
                {
                    TryExecuteTask(task);
                    if (task.IsFaulted) LogException(task.Exception);
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        /// <summary>
        /// An invalid scene gives an empty array here, while Unity throws for a scene that is not
        /// loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
    }

    public static class SceneManager
    {
        /// <summary>Completes on the next frame (see Engine).</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Engine.RequestLoad(sceneName, mode);
        /// <summary>The newest loaded scene of that name; its objects are destroyed at the end of the frame.</summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName) => Engine.RequestUnload(Engine.FindScene(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene) => Engine.RequestUnload(scene.data);
    }
}
