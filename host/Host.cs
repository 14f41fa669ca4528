// The host example: plays the engine's part for the game's scripts. It sets the paths, registers each
// scene with its controller and what the scene file would hold, pumps frames until nothing is
// pending, runs typed commands and prints the screen.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Host
{
    /// <summary>
    /// DeclaredOnly makes GetField and GetMethods see only one type's own members, which is why
    /// Call and Find walk the BaseType chain themselves. NonPublic lets commands reach private
    /// fields and methods.
    /// </summary>
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>How long the frames after one command may run while something is pending.</summary>
    public double TimeoutSeconds = 10;
    /// <summary>What the last command (or the start) printed before the screen.</summary>
    public string LastLog { get; private set; } = "";

    /// <summary>
    /// Starts a session: resets the engine, sets the paths (data: persistentDataPath, with the cache under it;
    /// storage: the cloud storage folder, default data/storage; baseUrl: the game server), loads Scenes/Title.
    /// </summary>
    public static Host Start(string data = "data", string storage = null, string baseUrl = null)
    {
        // The engine is reset before any path or scene is set, so everything below goes into the
        // freshly reset engine.
        Engine.Reset();
        // A relative folder such as the default "data" is resolved against the current directory
        // here. Every path set below is then absolute.
        data = Path.GetFullPath(data);
        Directory.CreateDirectory(data);
        Application.dataPath = AppContext.BaseDirectory;
        Application.persistentDataPath = data;
        Application.temporaryCachePath = Path.Combine(data, "cache");
        Directory.CreateDirectory(Application.temporaryCachePath);
        // With no storage folder given, storage sits under the data folder. A given folder is made
        // absolute as well.
        Firebase.Storage.FirebaseStorage.Folder = Path.GetFullPath(storage ?? Path.Combine(data, "storage"));
        // The screen is fixed at 1080 by 1920, the same size Setup gives each canvas and panel.
        UnityEngine.Screen.width = 1080;
        UnityEngine.Screen.height = 1920;
        Global.changeFlag = false;
        RegisterScenes();
        var host = new Host();
        // The title load runs inside Capture, so whatever it prints during the following frames
        // ends up in LastLog. The base URL is set in the same step, before the scene load starts.
        host.Capture(() => Engine.RunOnLoop(() => {
            if (baseUrl != null) PersistentUtil.SetBaseUrl(baseUrl);
            SceneManager.LoadSceneAsync("Scenes/Title", LoadSceneMode.Additive);
        }));
        return host;
    }

    /// <summary>Runs one command, then frames until nothing is pending; returns what it printed and the screen.</summary>
    public string Run(string command)
    {
        // Capture runs frames after the command, so Show describes the screen after the command
        // has settled.
        Capture(() => Execute(command.Trim()));
        return LastLog + Show();
    }

    /// <summary>
    /// Controller and Find take the last entries of this list as the newest scenes.
    /// </summary>
    public IReadOnlyList<UnityEngine.SceneManagement.Scene> Scenes => Engine.LoadedScenes;

    /// <summary>The controller of the newest scene that has one.</summary>
    public MonoBehaviour Controller => Scenes.Select(Engine.ControllerOf).LastOrDefault(c => c != null);

    // ---- scenes

    static void RegisterScenes()
    {
        // Each registration ties a scene name to its controller type and a callback that builds
        // the objects the scene needs around that controller.
        Engine.RegisterScene("Scenes/Title", typeof(TitleController), Setup);
        Engine.RegisterScene("Scenes/Test", typeof(TestController), c => {
            Setup(c);
            var rotator = Child(c, "Rotator").AddComponent<Kakera.Rotator>();
            // The field is looked up with Members, so it must be declared on Rotator itself;
            // otherwise GetField returns null and SetValue throws. The vector is 90 around z.
            typeof(Kakera.Rotator).GetField("rotationVector", Members).SetValue(rotator, new Vector3(0, 0, 90));
        });
        Engine.RegisterScene("Scenes/Settings", typeof(SettingsController), Setup);
        // These scenes have no controller type, so Controller skips them, and a command with no
        // path then goes to the newest scene that has a controller.
        Engine.RegisterScene("Scenes/License", null);
        Engine.RegisterScene("Scenes/Info", null);
        Engine.RegisterScene("Scenes/Play/GameList", typeof(PlayGameListController), Setup);
        Engine.RegisterScene("Scenes/Play/GamePlay", typeof(GamePlayController), c => {
            Setup(c);
            var play = (GamePlayController)c;
            play.ItemImages = new GameObject[6];
            for (int i = 0; i < play.ItemImages.Length; i++) {
                // The index is copied into a local so each listener keeps its own number; the loop
                // variable would be 6 by the time a click runs.
                int index = i;
                play.ItemImages[i] = Child(c, "ItemImage" + i);
                play.ItemImages[i].AddComponent<Button>().onClick.AddListener(() => play.OnClickItem(index));
            }
            // The large item view lies on its black back, the post and like buttons in the clear area.
            play.ItemLargeImage.transform.SetParent(play.BlackBackImage.transform, false);
            play.TweetButton.transform.SetParent(play.ClearArea.transform, false);
            play.LikeButton.transform.SetParent(play.ClearArea.transform, false);
        });
        Engine.RegisterScene("Scenes/Make/GameList", typeof(MakeGameListController), Setup);
        Engine.RegisterScene("Scenes/Make/Menu", typeof(MenuController), Setup);
        Engine.RegisterScene("Scenes/Make/SceneList", typeof(SceneListController), Setup);
        // The select variants reuse the list controller and its setup unchanged, as ItemListSelect
        // does below.
        Engine.RegisterScene("Scenes/Make/SceneListSelect", typeof(SceneListController), Setup);
        Engine.RegisterScene("Scenes/Make/SceneEdit", typeof(SceneEditController), c => {
            Setup(c);
            var edit = (SceneEditController)c;
            edit.moveButtons = new[] { "left", "right", "bottom" }.Select(tag => {
                // "left" becomes "LeftButton"; the tag itself is stored in ObjTag and passed to
                // OnClickMoveButton on each click.
                var button = Child(c, char.ToUpper(tag[0]) + tag.Substring(1) + "Button");
                button.AddComponent<ObjTag>().Tag = tag;
                button.AddComponent<LongPressButton>().onClick.AddListener(() => edit.OnClickMoveButton(tag));
                return button;
            }).ToArray();
            edit.Panel.AddComponent<SceneEditDragPanel>();
        });
        Engine.RegisterScene("Scenes/Make/EventEdit", typeof(EventEditController), Setup);
        Engine.RegisterScene("Scenes/Make/EventSelect", typeof(EventSelectController), c => {
            Setup(c);
            var select = (EventSelectController)c;
            // The listener drops the new text and only calls OnChangeMessageDialog.
            select.MessageInputField.onValueChanged.AddListener(_ => select.OnChangeMessageDialog());
            // With the options in this order, value 0 is ON and 1 is OFF, which is what a set by
            // index chooses.
            select.ActionDropdown.AddOptions(new List<string> { "ON", "OFF" });
        });
        Engine.RegisterScene("Scenes/Make/IfList", typeof(IfListController), Setup);
        Engine.RegisterScene("Scenes/Make/FlagList", typeof(FlagListController), c => {
            Setup(c);
            var list = (FlagListController)c;
            // Three options in this fixed order, so set can choose them by index 0 to 2 or by
            // their text.
            list.TypeDropdown.AddOptions(new List<string> { "すべて", "フラグ", "カウンター" });
            list.TypeDropdown.onValueChanged.AddListener(_ => list.OnChangeTypeDropdown());
        });
        Engine.RegisterScene("Scenes/Make/ItemList", typeof(ItemListController), Setup);
        Engine.RegisterScene("Scenes/Make/ItemListSelect", typeof(ItemListController), Setup);
        Engine.RegisterScene("Scenes/Make/ItemEdit", typeof(ItemEditController), c => {
            Setup(c);
            Size(((ItemEditController)c).ItemImage, 540, 540);
        });
        Engine.RegisterScene("Scenes/Make/ItemStateList", typeof(ItemStateListController), Setup);
        Engine.RegisterScene("Scenes/Make/ImageList", typeof(ImageListController), c => {
            Setup(c);
            var list = (ImageListController)c;
            list.TypeDropdown.AddOptions(new List<string> { "シーン", "シーン部品", "アイテム" });
            list.TypeDropdown.onValueChanged.AddListener(_ => list.OnChangeTypeDropdown());
        });
        Engine.RegisterScene("Scenes/Make/ImageEdit", typeof(ImageEditController), c => {
            Setup(c);
            var edit = (ImageEditController)c;
            // The source image is 900 square and the rect image 300 square, a third of its side.
            edit.SrcImage.rectTransform.sizeDelta = new Vector2(900, 900);
            ((RectTransform)edit.RectImage.transform).sizeDelta = new Vector2(300, 300);
        });
        Engine.RegisterScene("Scenes/Make/CameraTest", typeof(CameraTestController), Setup);
        Engine.RegisterScene("Scenes/Make/SceneImageSelect", typeof(SceneImageSelectController), Setup);
        Engine.RegisterScene("Scenes/Make/SoundSelect", typeof(SoundSelectController), Setup);
    }

    /// <summary>
    /// What every scene file holds: a canvas of the screen's size with its panels at that size, prefabs kept out
    /// of the scene, the picker object named "Unimgpicker", and the dialogs closed.
    /// </summary>
    static void Setup(MonoBehaviour c)
    {
        // The controller's own object is sized first; the loop then looks only at its direct
        // children, and grandchildren are never touched.
        Size(c.gameObject, 1080, 1920);
        foreach (Transform t in c.transform) {
            var name = t.gameObject.name;
            // The first matching test wins. "Panel" or a name ending in "Canvas" is sized,
            // "…Prefab" becomes an asset, "imagePicker" is renamed, and "…Dialog" is hidden, so
            // "DeleteDialog" starts closed. Other names are left as they are.
            if (name == "Panel" || name == "panel" || name.EndsWith("Canvas")) Size(t.gameObject, 1080, 1920);
            else if (name.EndsWith("Prefab")) Engine.MakeAsset(t.gameObject);
            else if (name == "imagePicker") t.gameObject.name = "Unimgpicker";
            else if (name.EndsWith("Dialog")) t.gameObject.SetActive(false);
        }
    }

    static void Size(GameObject go, float width, float height) => ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);

    static GameObject Child(MonoBehaviour c, string name)
    {
        var go = new GameObject(name);
        // Passing false keeps the new child's local position and scale rather than its world ones.
        go.transform.SetParent(c.transform, false);
        return go;
    }

    // ---- commands

    sealed class CommandException : Exception { public CommandException(string message) : base(message) { } }

    /// <summary>
    /// The line splits at the first space: "set NameInput \"a b\"" gives the verb set and the rest
    /// NameInput "a b". Only a CommandException is caught here; any other exception leaves through
    /// Capture.
    /// </summary>
    void Execute(string line)
    {
        // An empty line does nothing, but Run still runs frames and returns the screen.
        if (line == "") return;
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        try {
            switch (verb) {
                // show has nothing to do, because Run prints the screen after every command.
                case "show": break;
                // The whole rest is the scene name. Loading is additive, so the earlier scenes
                // stay loaded beneath it.
                case "load": Engine.RunOnLoop(() => SceneManager.LoadSceneAsync(rest, LoadSceneMode.Additive)); break;
                case "mouse":
                    var xy = Tokens(rest);
                    if (xy.Count != 2) throw new CommandException("usage: mouse x y");
                    // Press takes its pointer position from this value, so mouse must come before
                    // a tap that depends on where it lands.
                    Input.mousePosition = new Vector3(Number(xy[0]), Number(xy[1]), 0);
                    break;
                // pick with no argument clears the picked file; otherwise the path is made
                // absolute first.
                case "pick": DeviceInput.PickedFile = rest == "" ? null : Path.GetFullPath(rest); break;
                case "openurl":
                    // The title controller is looked up when the command runs; the rest of the
                    // line is sent as the single argument.
                    var title = UnityEngine.Object.FindObjectOfType<TitleController>() ?? throw new CommandException("no title screen");
                    Engine.RunOnLoop(() => title.SendMessage("OnOpenUrl", rest));
                    break;
                case "tap": Press(Find(rest), false); break;
                case "hold": Press(Find(rest), true); break;
                case "drag":
                    var drag = Tokens(rest);
                    if (drag.Count != 5) throw new CommandException("usage: drag path x1 y1 x2 y2");
                    // For example, drag Panel 100 200 300 200 moves from (100,200) to (300,200).
                    Drag(Find(drag[0]), new Vector2(Number(drag[1]), Number(drag[2])), new Vector2(Number(drag[3]), Number(drag[4])));
                    break;
                case "set":
                    // Only the first space after the path separates it, so the value may hold
                    // spaces. Quotes are stripped only when they close both ends.
                    int cut = rest.IndexOf(' ');
                    if (cut < 0) throw new CommandException("usage: set path value");
                    Set(Find(rest.Substring(0, cut)), Unquote(rest.Substring(cut + 1).Trim()));
                    break;
                // Any other verb names a method: "OnClickItem 2" on the newest controller, or
                // "DeleteDialog.OnClickOk" on the object at that path.
                default: Call(verb, Tokens(rest)); break;
            }
        } catch (CommandException e) {
            // Inside Capture, Console writes to the log, so the error appears in LastLog ahead of
            // the screen.
            Console.WriteLine("error: " + e.Message);
        }
    }

    /// <summary>`Method args` on the newest controller, `path.Method args` on a script of the object at path.</summary>
    void Call(string target, List<string> args)
    {
        // The method name is whatever follows the last dot, so "DeleteDialog.OnClickOk" splits
        // into the path DeleteDialog and the method OnClickOk.
        int dot = target.LastIndexOf('.');
        var candidates = new List<object>();
        if (dot < 0) candidates.Add(Controller ?? throw new CommandException("no controller"));
        else {
            var go = Find(target.Substring(0, dot));
            // OrderBy on a bool puts false first and keeps the order within each group. Components
            // from assemblies other than GameObject's are therefore tried before the engine's own,
            // and the GameObject itself comes last.
            candidates.AddRange(go.GetComponents<Component>().OrderBy(c => c.GetType().Assembly == typeof(GameObject).Assembly));
            candidates.Add(go);
        }
        string name = dot < 0 ? target : target.Substring(dot + 1);
        // Each candidate's types are searched from the most derived type up, and the first method
        // with that name and argument count wins.
        foreach (var obj in candidates)
            for (var t = obj.GetType(); t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(Members).Where(m => m.Name == name && m.GetParameters().Length == args.Count)) {
                    // All arguments are converted before anything is queued, so a bad argument
                    // throws and nothing runs.
                    var values = m.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray();
                    Engine.RunOnLoop(() => m.Invoke(obj, values));
                    return;
                }
        throw new CommandException($"no method {name} taking {args.Count} argument(s)");
    }

    object Convert(string arg, Type type)
    {
        try {
            if (type == typeof(string)) return arg;
            if (type == typeof(int)) return int.Parse(arg, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return Number(arg);
            if (type == typeof(bool)) return Bool(arg);
            if (type.IsEnum) return Enum.Parse(type, arg, true);
        } catch (FormatException) {
            throw new CommandException($"'{arg}' is not a {type.Name}");
        }
        if (type == typeof(GameObject)) return Find(arg);
        // If the object at that path has no such component, GetComponent gives null and null is
        // passed.
        if (typeof(Component).IsAssignableFrom(type)) return Find(arg).GetComponent(type);
        throw new CommandException("cannot pass a " + type.Name);
    }

    /// <summary>A press as the event system gives it: pointer down and up (and a click) to the nearest handlers.</summary>
    void Press(GameObject go, bool hold)
    {
        if (!go.activeInHierarchy) throw new CommandException(go.name + " is not shown");
        // Each handler is searched from the object up through its parents, so tapping a Text
        // inside a button reaches the button. The down, up and click handlers may come from
        // different objects.
        var down = Handler<IPointerDownHandler>(go);
        var up = Handler<IPointerUpHandler>(go);
        var click = Handler<IPointerClickHandler>(go);
        // A toggle counts only when it sits on the object itself, not on a parent.
        var toggle = go.GetComponents<Toggle>().FirstOrDefault();
        if (down == null && up == null && click == null && toggle == null) throw new CommandException("nothing to press at " + go.name);
        var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition };
        if (down != null) Engine.RunOnLoop(() => down.OnPointerDown(data));
        if (hold) {
            // A hold advances time by 2 and runs one frame between down and up, so code that times
            // the press sees it last.
            Engine.AdvanceTime(2);
            Engine.RunFrame();
        }
        // Up, click and the toggle flip run in one step after down; a toggle that is not
        // interactable keeps its state.
        Engine.RunOnLoop(() => {
            up?.OnPointerUp(data);
            click?.OnPointerClick(data);
            if (toggle != null && toggle.interactable) toggle.isOn = !toggle.isOn;
        });
    }

    /// <summary>A drag as the event system gives it: pressed at from, moved to to, released; begin, drag and end to the nearest handlers.</summary>
    void Drag(GameObject go, Vector2 from, Vector2 to)
    {
        if (!go.activeInHierarchy) throw new CommandException(go.name + " is not shown");
        var begin = Handler<IBeginDragHandler>(go);
        var drag = Handler<IDragHandler>(go);
        var end = Handler<IEndDragHandler>(go);
        if (begin == null && drag == null && end == null) throw new CommandException("nothing to drag at " + go.name);
        var data = new PointerEventData(EventSystem.current) { position = from };
        if (begin != null) Engine.RunOnLoop(() => begin.OnBeginDrag(data));
        // The same event data is reused. After begin, its position moves to the end point, and
        // delta is the whole move: (100,200) to (300,200) gives (200,0) in a single OnDrag.
        data.position = to;
        data.delta = to - from;
        if (drag != null) Engine.RunOnLoop(() => drag.OnDrag(data));
        if (end != null) Engine.RunOnLoop(() => end.OnEndDrag(data));
    }

    /// <summary>
    /// Returns the first T found on the object or its nearest ancestor, or null when none of them
    /// has one.
    /// </summary>
    static T Handler<T>(GameObject go) where T : class
    {
        for (var t = go.transform; t != null; t = t.parent) {
            var h = t.gameObject.GetComponents<T>().FirstOrDefault();
            if (h != null) return h;
        }
        return null;
    }

    void Set(GameObject go, string value)
    {
        // The control kinds are checked in the order input field, dropdown, toggle, slider; only
        // the first present one is set.
        var input = go.GetComponents<InputField>().FirstOrDefault();
        var dropdown = go.GetComponents<Dropdown>().FirstOrDefault();
        var toggle = go.GetComponents<Toggle>().FirstOrDefault();
        var slider = go.GetComponents<Slider>().FirstOrDefault();
        // A Selectable that is not interactable anywhere on the object blocks the set, whatever
        // the control kind.
        if (go.GetComponents<Selectable>().Any(c => !c.interactable)) throw new CommandException(go.name + " is disabled");
        if (input != null) Engine.RunOnLoop(() => input.text = value);
        else if (dropdown != null) {
            // A number is taken as the option index as given; any other text is matched against
            // the option labels, and no match gives -1.
            int v = int.TryParse(value, out var n) ? n : dropdown.options.FindIndex(o => o.text == value);
            if (v < 0) throw new CommandException($"no option '{value}'");
            Engine.RunOnLoop(() => dropdown.value = v);
        }
        else if (toggle != null) { bool on = Bool(value); Engine.RunOnLoop(() => toggle.isOn = on); }
        else if (slider != null) { float f = Number(value); Engine.RunOnLoop(() => slider.value = f); }
        else throw new CommandException("nothing to set at " + go.name);
    }

    /// <summary>
    /// A path starts at a field of the newest controller (an array field takes an index next), a root object's
    /// name or else any shown object's name (newest scene first), then goes down by child name or index:
    /// DeleteDialog/MessageText, ScrollViewContent/2/Text, moveButtons/0.
    /// </summary>
    public GameObject Find(string path)
    {
        var parts = path.Split('/');
        object start = null;
        int next = 1;
        var controller = Controller;
        // The first segment is tried as a field on the controller's types up to MonoBehaviour. The
        // loop stops at the first level that declares it.
        for (var t = controller?.GetType(); start == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
            var field = t.GetField(parts[0], Members);
            if (field == null) continue;
            // A field that exists but holds null is an error; it does not fall back to a name
            // lookup.
            start = field.GetValue(controller) ?? throw new CommandException(parts[0] + " is empty");
            if (start is Array array) {
                // An array field needs a valid index next: moveButtons/0 gives the first button,
                // and walking continues from the third segment.
                if (parts.Length < 2 || !int.TryParse(parts[1], out var i) || i < 0 || i >= array.Length) throw new CommandException(parts[0] + " needs an index below " + array.Length);
                start = array.GetValue(i);
                next = 2;
            }
        }
        // A field value that is neither a GameObject nor a Component falls through to the name
        // lookups. Root names are searched newest scene first, then GameObject.Find by name.
        var go = start as GameObject ?? (start as Component)?.gameObject
            ?? Scenes.Reverse().SelectMany(s => s.GetRootGameObjects()).FirstOrDefault(g => g.name == parts[0])
            ?? GameObject.Find(parts[0])
            ?? throw new CommandException("no object " + parts[0]);
        for (int p = next; p < parts.Length; p++) {
            var t = go.transform;
            var children = Enumerable.Range(0, t.childCount).Select(t.GetChild).ToList();
            // A numeric segment counts every child, hidden ones included, just as Show numbers
            // them. A name prefers an active child over a hidden one with the same name.
            var child = int.TryParse(parts[p], out var i) ? (i >= 0 && i < children.Count ? children[i] : null)
                : children.FirstOrDefault(c => c.gameObject.name == parts[p] && c.gameObject.activeSelf) ?? children.FirstOrDefault(c => c.gameObject.name == parts[p]);
            go = child?.gameObject ?? throw new CommandException($"no child {parts[p]} under {go.name}");
        }
        return go;
    }

    /// <summary>
    /// Splits on spaces, with double quotes grouping; there are no escapes. a "b c" d gives a, b c
    /// and d, and an unclosed quote takes the rest of the line.
    /// </summary>
    static List<string> Tokens(string s)
    {
        var list = new List<string>();
        for (int i = 0; i < s.Length;) {
            if (s[i] == ' ') { i++; continue; }
            int end = s[i] == '"' ? s.IndexOf('"', i + 1) : s.IndexOf(' ', i);
            if (end < 0) end = s.Length;
            list.Add(s[i] == '"' ? s.Substring(i + 1, end - i - 1) : s.Substring(i, end - i));
            i = end + 1;
        }
        return list;
    }

    /// <summary>
    /// Only one pair of quotes is removed, and only when it encloses the whole value.
    /// </summary>
    static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
    /// <summary>
    /// The invariant culture makes "1.5" parse the same in any locale.
    /// </summary>
    static float Number(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : throw new CommandException($"'{s}' is not a number");
    /// <summary>
    /// Exactly true, on or 1 and false, off or 0 are accepted, and case matters.
    /// </summary>
    static bool Bool(string s) => s == "true" || s == "on" || s == "1" ? true : s == "false" || s == "off" || s == "0" ? false : throw new CommandException($"'{s}' is not on/off");

    // ---- frames and output

    void RunUntilIdle()
    {
        var clock = Stopwatch.StartNew();
        int frames = 0;
        // At least one frame always runs. After the fifth, each frame waits a millisecond to give
        // other threads time, until nothing is pending or the timeout passes.
        do {
            Engine.RunFrame();
            if (++frames > 5) System.Threading.Thread.Sleep(1);
        } while (Engine.Pending && clock.Elapsed.TotalSeconds < TimeoutSeconds);
        // The notice is written while output is still captured, so it lands in LastLog.
        if (Engine.Pending) Console.WriteLine($"(still pending after {TimeoutSeconds} s)");
    }

    void Capture(Action action)
    {
        var saved = Console.Out;
        var log = new StringWriter();
        // The synchronized writer lets prints from other threads during the frames reach the log
        // without clashing.
        Console.SetOut(TextWriter.Synchronized(log));
        try {
            action();
            RunUntilIdle();
        } finally {
            // Console output is restored even when the action throws.
            Console.SetOut(saved);
        }
        // If the action throws, LastLog keeps its previous value.
        LastLog = log.ToString();
    }

    /// <summary>The loaded scenes, newest last, each with its active objects indented under their child index.</summary>
    public string Show()
    {
        var sb = new StringBuilder();
        foreach (var scene in Scenes) {
            sb.Append("[").Append(scene.name).AppendLine("]");
            var roots = scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++) Print(sb, roots[i], i, 1);
        }
        return sb.ToString();
    }

    static void Print(StringBuilder sb, GameObject go, int index, int depth)
    {
        // A hidden object is skipped with its whole subtree, but its index is still counted, so
        // printed indexes can skip numbers.
        if (!go.activeSelf) return;
        // Roots start at depth 1, and each level adds two spaces.
        sb.Append(' ', depth * 2).Append(index).Append(' ').Append(go.name);
        foreach (var c in go.GetComponents<Component>()) sb.Append(Describe(c));
        var rotation = go.transform.eulerAngles;
        if (rotation != Vector3.zero) sb.Append(" rot ").Append(rotation);
        sb.AppendLine();
        for (int i = 0; i < go.transform.childCount; i++) Print(sb, go.transform.GetChild(i).gameObject, i, depth + 1);
    }

    static string Describe(Component c)
    {
        // The disabled mark applies to any non-interactable Selectable, though the slider case
        // does not print it.
        string disabled = c is Selectable s && !s.interactable ? " (disabled)" : "";
        switch (c) {
            // Newlines are written as \n so each object stays on one output line.
            case Text t: return " \"" + (t.text ?? "").Replace("\n", "\\n") + "\"";
            case InputField f: return " input \"" + f.text.Replace("\n", "\\n") + "\"" + disabled;
            // The selected index comes first, then every option label joined by bars.
            case Dropdown d: return " dropdown " + d.value + " [" + string.Join("|", d.options.Select(o => o.text)) + "]" + disabled;
            case Toggle t: return " toggle " + (t.isOn ? "on" : "off") + disabled;
            case Slider sl: return " slider " + sl.value.ToString("0.##", CultureInfo.InvariantCulture);
            // A button adds nothing but its disabled mark.
            case Button _: return disabled;
            case Image i when i.sprite != null: return $" sprite {i.sprite.rect.width}x{i.sprite.rect.height}";
            case RawImage r when r.texture != null: return $" texture {r.texture.width}x{r.texture.height}";
            // A canvas group is shown only when its alpha differs from 1.
            case CanvasGroup g when g.alpha != 1: return " alpha " + g.alpha.ToString("0.##", CultureInfo.InvariantCulture);
            default: return "";
        }
    }
}
