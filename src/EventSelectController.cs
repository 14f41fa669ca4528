/*
 * Lets the user pick the kind of step to add to an event, collects its value, saves it and places
 * it in the event's step order. Start lists only the kinds valid for the current context (a scene,
 * an item state or both), and in edit mode opens the editor for the selected step's kind at once.
 * Each kind gets its value from an inline dialog or from a picker scene loaded additively, which
 * reports back through BackedProcess. BackedProcess saves the value with CreateProcessDm or
 * UpdateProcessDm, inserts a new step into the shared list according to the add mode, renumbers
 * the list, tells the caller to redraw and unloads this scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UniRx;

public class EventSelectController : MonoBehaviour, IBackScreen, IBackDoNothing
{
    /// <summary>
    /// View types: SCENE entries show only when a scene is set, ITEM entries only when an item
    /// state is set, and BOTH entries always show.
    /// </summary>
    private const int SCENE = 1;
    private const int ITEM = 2;
    private const int BOTH = 3;

    private GameDm game;
    private SceneDm scene;
    private ItemStateDm itemState;
    private EventDm evnt;
    private IBackScreen backScreen;

    public GameObject ScrollViewContent;
    public GameObject TextCellPrefab;
    public GameObject MessageDialog;
    public GameObject FlagDialog;
    public Text FlagText;
    public GameObject FlagOkButton;
    public Dropdown ActionDropdown;
    public InputField MessageInputField;
    public AlertDialog ErrorDialog;
    public ChangeImageDialog ChangeImageDialog;

    /// <summary>
    /// Menu of step kinds; a cell's Index is a position in this array, not a step type.
    /// </summary>
    private ProcessListEntity[] processes;
    /// <summary>
    /// Position of the last tapped entry; BackedProcess reads it to know which kind of picker is
    /// returning.
    /// </summary>
    private int index;
    private List<int> flagDropdownIds;
    /// <summary>
    /// Add mode from the caller: "normal", "before", "after", "inner" or "edit".
    /// </summary>
    private string addType;
    /// <summary>
    /// The caller's flat step list in display order; new steps are inserted here, then the list is
    /// renumbered.
    /// </summary>
    private List<ProcessDm> processDms;
    /// <summary>
    /// Step made by CreateProcessDm; it stays null when editing, which skips placement in
    /// BackedProcess.
    /// </summary>
    private ProcessDm currentProcess;
    /// <summary>
    /// Step selected on the caller's screen: the one rewritten in edit mode and the anchor for
    /// before, after and inner.
    /// </summary>
    private ProcessDm selectedProcess;
    /// <summary>
    /// Flag chosen for a FLAG step; it is null until one is picked or loaded, which keeps the flag
    /// dialog's OK disabled.
    /// </summary>
    private FlagDm currentFlag;


    // Start is called before the first frame update
    void Start()
    {
        this.MessageDialog.SetActive(false);
        this.FlagDialog.SetActive(false);

        this.processes = new ProcessListEntity[] {
            new ProcessListEntity(processNum: Process.MOVE, viewType: SCENE),
            new ProcessListEntity(processNum: Process.MESSAGE, viewType: BOTH),
            new ProcessListEntity(processNum: Process.FLAG, viewType: BOTH),
            new ProcessListEntity(processNum: Process.ADD_NUM, viewType: BOTH),
            new ProcessListEntity(processNum: Process.CLEAR_NUM, viewType: BOTH),
            new ProcessListEntity(processNum: Process.GET_ITEM, viewType: BOTH),
            new ProcessListEntity(processNum: Process.DELETE_ITEM, viewType: BOTH),
            new ProcessListEntity(processNum: Process.SHOW_IMAGE, viewType: SCENE),
            new ProcessListEntity(processNum: Process.HIDE_IMAGE, viewType: SCENE),
            new ProcessListEntity(processNum: Process.CHANGE_IMAGE, viewType: SCENE),
            new ProcessListEntity(processNum: Process.CHANGE_STATE, viewType: ITEM),
            new ProcessListEntity(processNum: Process.IF_AND, viewType: BOTH),
            new ProcessListEntity(processNum: Process.IF_OR, viewType: BOTH),
            new ProcessListEntity(processNum: Process.PLAY_SOUND, viewType: BOTH),
            new ProcessListEntity(processNum: Process.EXIT, viewType: BOTH)
        };

        // Counted for every entry, shown or not, so cell.Index stays the array position; with no
        // scene set, MOVE is skipped and MESSAGE still gets 1.
        var index = 0;
        foreach (var p in this.processes)
        {
            if (p.GetViewType() == BOTH ||
                (this.scene != null && p.GetViewType() == SCENE) || 
                (this.itemState != null && p.GetViewType() == ITEM))
            {
                var obj = Instantiate(this.TextCellPrefab);
                var cell = obj.GetComponent<TextCell>();
                cell.Text.text = p.GetLabel();
                cell.Index = index;
                obj.transform.SetParent(ScrollViewContent.transform, false);

                var button = obj.GetComponent<Button>();
                button.onClick.AddListener(() => this.OnClickText(cell));
            }
            index++;
        }

        this.ErrorDialog.Close();
        this.ChangeImageDialog.Close();

        // In edit mode the entry matching the selected step's type is tapped in code, opening its
        // editor at once; if that entry is hidden in this context, nothing opens.
        if (this.addType == "edit") {
            foreach (Transform child in this.ScrollViewContent.transform)
            {
                //上に追加したゲームオブジェクトの TextCell スクリプトを取得する
                var textCell = child.gameObject.GetComponent<TextCell>();
                var process = this.processes[textCell.Index];
                if (process.GetProcessNum() == this.selectedProcess.GetProcessType()) {
                    this.OnClickText(textCell);
                    break;
                }
            }
        }

        // Image-change result: the selected step is overwritten in edit mode or a new step is
        // created, then BackedProcess finishes the screen.
        this.ChangeImageDialog.SetAfterAction((string value) => {
            if (this.addType == "edit")
            {
                this.UpdateProcessDm(this.selectedProcess, value);
            }
            else
            {
                this.CreateProcessDm(Process.CHANGE_IMAGE, value);
            }
            this.BackedProcess(-1);
        });
    }

    public void SetGame(GameDm game)
    {
        this.game = game;
    }

    public GameDm GetGame()
    {
        return this.game;
    }

    public void SetScene(SceneDm scene)
    {
        this.scene = scene;
    }

    public SceneDm GetScene()
    {
        return this.scene;
    }

    public void SetItemState(ItemStateDm itemState)
    {
        this.itemState = itemState;
    }

    public void SetEvnt(EventDm evnt)
    {
        this.evnt = evnt;
    }

    public string GetAddType()
    {
        return this.addType;
    }

    public void SetSelectedProcess(ProcessDm process)
    {
        this.selectedProcess = process;
    }

    public void SetBackScreen(IBackScreen backScreen)
    {
        this.backScreen = backScreen;
    }

    /// <summary>
    /// Start reads the add mode, so this must be called before it.
    /// </summary>
    public void SetAddEventParams(string addType, List<ProcessDm> processDms)
    {
        this.addType = addType;
        this.processDms = processDms;
    }

    public void OnClickBackButton()
    {
        SceneManager.UnloadSceneAsync("Scenes/Make/EventSelect");
    }

    /// <summary>
    /// Each kind either opens a local dialog or loads a picker scene whose controller gets this
    /// screen as its back screen, so the choice comes back through BackedProcess.
    /// </summary>
    public void OnClickText(TextCell cell)
    {
        this.index = cell.Index;
        var process = this.processes[this.index];
        switch(process.GetProcessNum())
        {
            case Process.MOVE:
                var async = SceneManager.LoadSceneAsync("Scenes/Make/SceneListSelect", LoadSceneMode.Additive);
                var asyncDisposable = async.AsObservable().Subscribe(_ => {
                    var objs = FindObjectsOfType<SceneListController>();
                    var controller = objs[objs.Length - 1];
                    controller.SetGame(this.game);
                    controller.SetSelectModeFlag(true);
                    controller.SetBackScreen(this);
                    controller.SetSelectedScene(this.scene);
                    if (this.addType == "edit")
                    {
                       // In edit mode this screen was opened only to reach the picker, so backing
                       // out of the picker also calls BackDoNothing and unloads this scene.
                       controller.SetBackDoNothing(this);
                    }
                });
                break;
            case Process.MESSAGE:
                // Cleared for a new message and prefilled with the stored text when editing.
                this.MessageInputField.text = string.Empty;
                if (this.addType == "edit")
                {
                    this.MessageInputField.text = this.selectedProcess.GetValue();
                }
                this.MessageDialog.SetActive(true);
                break;
            case Process.FLAG:
                if (addType == "edit")
                {
                    // A FLAG value is "flagId:t" or "flagId:f"; for "12:f" flag 12 is loaded and
                    // the dropdown is set to 1. The first part must parse as an integer.
                    var word = this.selectedProcess.GetValue().Split(':');
                    this.currentFlag = FlagDm.GetFlag(System.Int32.Parse(word[0]));
                    this.ActionDropdown.value = word[1] == "t" ? 0 : 1;
                }
                this.showFlagName();
                this.FlagDialog.SetActive(true);
                break;
            case Process.ADD_NUM: case Process.CLEAR_NUM:
                var async2 = SceneManager.LoadSceneAsync("Scenes/Make/FlagList", LoadSceneMode.Additive);
                var asyncDisposable2 = async2.AsObservable().Subscribe(_ => {
                    var objs = FindObjectsOfType<FlagListController>();
                    var controller = objs[objs.Length - 1];
                    controller.SetGame(this.game);
                    // Counter steps only target number flags, so the picker is locked to that
                    // type.
                    controller.SetFlagType(FlagListController.NUMBER);
                    controller.SetSelectModeFlag(true);
                    controller.SetBackScreen(this);
                    if (this.addType == "edit")
                    {
                       controller.SetBackDoNothing(this);
                    }
                });
                break;
            case Process.GET_ITEM: case Process.DELETE_ITEM:
                var async3 = SceneManager.LoadSceneAsync("Scenes/Make/ItemListSelect", LoadSceneMode.Additive);
                var asyncDisposable3 = async3.AsObservable().Subscribe(_ => {
                    var objs = FindObjectsOfType<ItemListController>();
                    var controller = objs[objs.Length - 1];
                    controller.SetGame(this.game);
                    controller.SetSelectModeFlag(true);
                    controller.SetBackScreen(this);
                    if (this.addType == "edit")
                    {
                       controller.SetBackDoNothing(this);
                    }
                });
                break;
            case Process.SHOW_IMAGE: case Process.HIDE_IMAGE:
                this.moveSceneImageSelect();
                break;
            case Process.CHANGE_IMAGE:
                this.ChangeImageDialog.Open(this.addType == "edit" ? this.selectedProcess.GetValue() : string.Empty);
                break;
            case Process.CHANGE_STATE:
                var async6 = SceneManager.LoadSceneAsync("Scenes/Make/ItemStateList", LoadSceneMode.Additive);
                var asyncDisposable6 = async6.AsObservable().Subscribe(_ => {
                    var controller = FindObjectOfType<ItemStateListController>();
                    controller.SetGame(this.game);
                    // CHANGE_STATE is listed only when an item state is set, and the picker offers
                    // the states of that state's item.
                    var item = ItemDm.GetItem(this.itemState.GetItemId());
                    controller.SetItem(item);
                    controller.SetBackScreen(this);
                    controller.SetSelectModeFlag(true);
                    if (this.addType == "edit")
                    {
                       controller.SetBackDoNothing(this);
                    }
                });
                break;
            case Process.IF_AND: case Process.IF_OR:
                // An IF may be added inside another only when the selected step is an IF at level
                // 0; any other add mode always allows it.
                bool isInnerableFlag = false;
                if (this.selectedProcess != null && this.addType == "inner")
                {
                    var selectedProcessType = this.selectedProcess.GetProcessType();
                    if (selectedProcessType == Process.IF_AND || selectedProcessType == Process.IF_OR)
                    {
                        if (this.selectedProcess.GetLevel() == 0)
                        {
                            isInnerableFlag = true;
                        }
                    }
                }
                else
                {
                    isInnerableFlag = true;
                }
                if (isInnerableFlag)
                {
                    var async4 = SceneManager.LoadSceneAsync("Scenes/Make/IfList", LoadSceneMode.Additive);
                    var asyncDisposable4 = async4.AsObservable().Subscribe(_ => {
                        var controller = FindObjectOfType<IfListController>();
                        controller.SetGame(this.game);
                        controller.SetBackScreen(this);
                        // The IF list edits an AND or OR condition set and returns its result in
                        // Transfer.Str; in edit mode it receives the existing step.
                        if (process.GetProcessNum() == Process.IF_AND)
                        {
                            controller.SetType(IfListController.AND);
                        }
                        else
                        {
                            controller.SetType(IfListController.OR);
                        }
                        if (this.addType == "edit")
                        {
                            controller.SetProcess(this.selectedProcess);
                        }
                    });
                }
                else
                {
                    print("hoge");
                    this.ErrorDialog.SetText("IFの階層が深すぎます。");
                    this.ErrorDialog.Open();
                }
                break;
            case Process.PLAY_SOUND:
                var async7 = SceneManager.LoadSceneAsync("Scenes/Make/SoundSelect", LoadSceneMode.Additive);
                var asyncDisposable7 = async7.AsObservable().Subscribe(_ => {
                    var objs = FindObjectsOfType<SoundSelectController>();
                    var controller = objs[objs.Length - 1];
                    controller.SetBackScreen(this);
                    if (this.addType == "edit")
                    {
                       controller.SetBackDoNothing(this);
                    }
                });
                break;
            case Process.EXIT:
                // EXIT needs no value, so it is saved with an empty one and the screen finishes at
                // once.
                this.CreateProcessDm(Process.EXIT, string.Empty);
                this.BackedProcess(-1);
                break;
            default: break;
        }
    }

    public void OnChangeMessageDialog()
    {
        // Caps the message at 256 characters: a 300-character entry keeps its first 256.
        var max = 256;
        if (this.MessageInputField.text.Length > max)
        {
            this.MessageInputField.text = this.MessageInputField.text.Remove(max);
        }
    }

    public void OnClickMessageDialogCancel()
    {
        this.MessageDialog.SetActive(false);
        // In edit mode the dialog was opened automatically, so cancelling leaves this screen as
        // well.
        if (this.addType == "edit") {
            this.OnClickBackButton();
        }
    }

    public void OnClickMessageDialogOk()
    {
        // An empty message is ignored and the dialog stays open.
        if (this.MessageInputField.text != string.Empty)
        {
            this.MessageDialog.SetActive(false);
            if (this.addType == "edit")
            {
                this.UpdateProcessDm(this.selectedProcess, this.MessageInputField.text);
            }
            else
            {
                this.CreateProcessDm(Process.MESSAGE, this.MessageInputField.text);
            }
            this.BackedProcess(-1);
        }
    }

    public void OnClickSelectFlagButton()
    {
        // The chosen flag's id comes back through BackedProcess, which only updates the dialog.
        var async5 = SceneManager.LoadSceneAsync("Scenes/Make/FlagList", LoadSceneMode.Additive);
        var asyncDisposable5 = async5.AsObservable().Subscribe(_ => {
            var objs = FindObjectsOfType<FlagListController>();
            var controller = objs[objs.Length - 1];
            controller.SetGame(this.game);
            // Flag steps only target boolean flags.
            controller.SetFlagType(FlagListController.FLAG);
            controller.SetSelectModeFlag(true);
            controller.SetBackScreen(this);
            if (this.addType == "edit")
            {
               controller.SetBackDoNothing(this);
            }
        });
    }

    public void OnClickFlagDialogCancel()
    {
        this.FlagDialog.SetActive(false);
        if (this.addType == "edit") {
            this.OnClickBackButton();
        }
    }

    public void OnClickFlagDialogOk()
    {
        // Builds "flagId:t" or "flagId:f"; flag 12 with dropdown 0 gives "12:t". currentFlag is
        // set here because OK stays disabled until a flag is shown.
        var value = this.currentFlag.GetId().ToString() + ":" + (this.ActionDropdown.value == 0 ? "t":"f");
        if (this.addType == "edit")
        {
            this.UpdateProcessDm(this.selectedProcess, value);
        }
        else
        {
            this.CreateProcessDm(Process.FLAG, value);
        }
        this.BackedProcess(-1);
    }

    // 画面を戻る際に行われる
    public void BackedProcess(int id)
    {
        var process = this.processes[this.index];
        switch (process.GetProcessNum())
        {
            case Process.FLAG:
                // A flag picked from the flag list only updates the dialog; this screen stays open
                // until OK.
                if (id != -1)
                {
                    this.currentFlag = FlagDm.GetFlag(id);
                    this.showFlagName();
                    return;
                }
                break;
            case Process.MOVE:

                // Here id is the destination scene; if it has no MOVE_DOWN event, one is created
                // from the game, the destination and the current scene.
                var moveEvent = EventDm.GetEventByType(id, EventType.MOVE_DOWN);
                if (moveEvent == null) {
                    EventDm.CreateMoveEvent(this.game.GetId(), id, this.scene.GetId(), EventType.MOVE_DOWN);
                }

                if (this.addType == "edit")
                {
                    this.UpdateProcessDm(this.selectedProcess, id.ToString());
                }
                else
                {
                    this.CreateProcessDm(process.GetProcessNum(), id.ToString());
                }
                break;
            case Process.ADD_NUM: case Process.GET_ITEM:
            case Process.CLEAR_NUM: case Process.DELETE_ITEM:
            case Process.SHOW_IMAGE: case Process.HIDE_IMAGE:
            case Process.CHANGE_STATE:
                // A CHANGE_STATE return with -1 stops here, with nothing saved and this scene
                // still loaded.
                if (process.GetProcessNum() == Process.CHANGE_STATE && id == -1) {
                    return;
                }
                if (this.addType == "edit")
                {
                    this.UpdateProcessDm(this.selectedProcess, id.ToString());
                }
                else
                {
                    this.CreateProcessDm(process.GetProcessNum(), id.ToString());
                }
                break;
            case Process.IF_AND: case Process.IF_OR:
                // An empty Transfer.Str saves nothing, but the screen still finishes.
                if (Transfer.Str != string.Empty)
                {
                    if (this.addType == "edit")
                    {
                        this.UpdateProcessDm(this.selectedProcess, Transfer.Str);
                    }
                    else
                    {
                        this.CreateProcessDm(process.GetProcessNum(), Transfer.Str);
                    }
                }
                break;
            case Process.PLAY_SOUND:
                if (this.addType == "edit")
                {
                    // id is an index into the shared sound list, and the stored value is the sound
                    // id found at that index.
                    this.UpdateProcessDm(this.selectedProcess, SoundList.GetShared().ids[id]);
                }
                else
                {
                    this.CreateProcessDm(process.GetProcessNum(), SoundList.GetShared().ids[id]);
                }
                break;
            default: break;
        }

        // Position of the selected step, matched on both id and parent id; it stays -1 when
        // nothing is selected.
        var inserttedIndex = -1;
        for (var i = 0; i < this.processDms.Count; i++)     
        {
            if (this.selectedProcess != null && this.processDms[i].GetId() == this.selectedProcess.GetId() && this.processDms[i].GetParentProcessId() == this.selectedProcess.GetParentProcessId())
            {
                inserttedIndex = i;
                break;
            }
        }

        // Only a newly created step is placed; an edited step keeps its position.
        if (this.currentProcess != null)
        {
            switch (this.addType)
            {
                case "normal":
                    this.processDms.Add(this.currentProcess);
                    break;
                case "before":
                    // Taking the selected step's position moves that step down one place, and the
                    // new step joins the same parent.
                    this.processDms.Insert(inserttedIndex, this.currentProcess);
                    this.currentProcess.SetParentProcessId(this.selectedProcess.GetParentProcessId());
                    this.currentProcess.Save();
                    Global.changeFlag = true;
                    break;
                case "after":
                    this.processDms.Insert(inserttedIndex + 1, this.currentProcess);
                    this.currentProcess.SetParentProcessId(this.selectedProcess.GetParentProcessId());
                    this.currentProcess.Save();
                    Global.changeFlag = true;
                    break;
                // Placed after the last existing child of the selected IF; with no children,
                // inserttedIndex stays at the IF, so the step goes directly after it. For [A, B
                // child of A, C] with A selected, B at 1 gives position 2.
                case "inner":
                    for (var i = 0; i < this.processDms.Count; i++)     
                    {
                        if (this.processDms[i].GetParentProcessId() == this.selectedProcess.GetId())
                        {
                            inserttedIndex = i;
                        }
                    }
                    this.processDms.Insert(inserttedIndex + 1, this.currentProcess);
                    this.currentProcess.SetParentProcessId(this.selectedProcess.GetId());
                    this.currentProcess.Save();
                    Global.changeFlag = true;
                    break;
                default: break;
            }
            // Numbers follow list order, 0 to Count-1, and are saved in one call.
            for (var i = 0; i < this.processDms.Count; i++)     {
                this.processDms[i].SetNumber(i);
            }
            ProcessDm.UpdateNumbers(this.processDms);
        }
        // The caller redraws its list, then this scene is unloaded.
        this.backScreen.BackedProcess(-1);
        SceneManager.UnloadSceneAsync("Scenes/Make/EventSelect");
    }

    /// <summary>
    /// A picker opened in edit mode calls this when the user backs out, so this screen closes too.
    /// </summary>
    public void BackDoNothing()
    {
        SceneManager.UnloadSceneAsync("Scenes/Make/EventSelect");
    }

    private void CreateProcessDm(int type, string value)
    {
        // A missing scene or item state is stored as -1.
        var sceneId = this.scene != null ? this.scene.GetId() : -1;
        var itemId = -1;
        var itemStateId = -1;
        if (this.itemState != null)
        {
            itemId = this.itemState.GetItemId();
            itemStateId = this.itemState.GetId();
        }

        this.currentProcess = new ProcessDm(-1, this.game.GetId(), sceneId, itemId,
        itemStateId, this.evnt.GetId(), -1, type, value, -1);
        this.currentProcess.Save();
        Global.changeFlag = true;
    }

    private void UpdateProcessDm(ProcessDm process, string value)
    {
        process.SetValue(value);
        process.Save();
        Global.changeFlag = true;
    }

    private void moveSceneImageSelect()
    {
        var async5 = SceneManager.LoadSceneAsync("Scenes/Make/SceneImageSelect", LoadSceneMode.Additive);
        var asyncDisposable5 = async5.AsObservable().Subscribe(_ => {
            var objs = FindObjectsOfType<SceneImageSelectController>();
            var controller = objs[objs.Length - 1];
            controller.SetGame(this.game);
            controller.SetScene(this.scene);
            controller.SetBackScreen(this);
            if (this.addType == "edit")
            {
               controller.SetBackDoNothing(this);
            }
        });
    }

    /// <summary>
    /// Shows the flag label with the flag's name, and enables OK only when a flag is set.
    /// </summary>
    private void showFlagName()
    {
        var text = "フラグ:";
        var enable = false;
        if (this.currentFlag != null)
        {
            text = "フラグ:" + this.currentFlag.GetName();
            enable = true;
        }
        this.FlagText.text = text;
        this.FlagOkButton.GetComponent<Button>().interactable = enable;
    }
}
