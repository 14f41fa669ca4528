/*
 * Shows an event's steps as an indented, selectable list and sends add, edit and delete actions on
 * them to the right place. showProcesses rebuilds the list from ProcessDm, walking children depth
 * first so the flat processes list matches screen order, and each cell carries its step's id.
 * Tapping a cell selects it and enables the sub buttons; adding and editing load the EventSelect
 * scene additively and hand it this screen's context, the selected step and the flat list. When
 * that scene finishes it calls BackedProcess, which redraws the list. SetEvent must run before
 * Start, which reads the event id.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UniRx;

public class EventEditController : MonoBehaviour, IBackScreen
{
    private GameDm game;
    private SceneDm scene;
    private ItemStateDm itemState;
    private IBackScreen backScreen;

    public GameObject ScrollViewContent;
    public GameObject TextCellPrefab;
    public ConfirmDialog DeleteDialog;
    public GameObject SubButtonArea;
    public GameObject AddInnerButton;
    public GameObject EditButton;

    /// <summary>
    /// The event whose steps are listed; showProcesses reads its id, so it must be set before
    /// Start.
    /// </summary>
    private EventDm evnt;
    /// <summary>
    /// The selected step, or null when none is selected; EventSelect edits it or uses it as the
    /// anchor for a new step.
    /// </summary>
    private ProcessDm currentProcess;
    /// <summary>
    /// Every shown step, nested ones included, in display order; it is rebuilt on each redraw and
    /// passed to EventSelect so a new step can be placed relative to the selection.
    /// </summary>
    private List<ProcessDm> processes;
    // Start is called before the first frame update
    void Start()
    {
        this.DeleteDialog.SetText("削除しますか？");
        // Confirming the dialog deletes currentProcess, which a long press sets.
        this.DeleteDialog.SetAfterAction(this.OnClickDeleteProcessOk);
        this.showProcesses();
        this.DeleteDialog.Close();
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void SetGame(GameDm game)
    {
        this.game = game;
    }

    public void SetScene(SceneDm scene)
    {
        this.scene = scene;
    }

    public void SetItemState(ItemStateDm itemState)
    {
        this.itemState = itemState;
    }

    public void SetEvent(EventDm evnt)
    {
        this.evnt = evnt;
    }

    public void SetBackScreen(IBackScreen backScreen)
    {
        this.backScreen = backScreen;
    }

    /// <summary>
    /// EventSelect calls this when it finishes; the id is ignored and the list is always rebuilt,
    /// which also clears the selection.
    /// </summary>
    public void BackedProcess(int id)
    {
        this.showProcesses();
    }

    /// <summary>
    /// type becomes EventSelect's add mode, which places the new step at the end, or before, after
    /// or inside the selected one. The setters run once the scene has loaded, and EventSelect's
    /// Start reads the scene, item state and add mode, so they need to be set by then.
    /// </summary>
    public void OnClickAddEvent(string type)
    {
        var async = SceneManager.LoadSceneAsync("Scenes/Make/EventSelect", LoadSceneMode.Additive);
        var disposable = async.AsObservable().Subscribe(_ => {
            var controller = FindObjectOfType<EventSelectController>();
            controller.SetGame(this.game);
            controller.SetScene(this.scene);
            controller.SetItemState(this.itemState);
            controller.SetEvnt(this.evnt);
            controller.SetSelectedProcess(this.currentProcess);
            controller.SetBackScreen(this);
            controller.SetAddEventParams(type, this.processes);
        });
    }

    public void OnClickBackButton()
    {
        SceneManager.UnloadSceneAsync("Scenes/Make/EventEdit");
    }

    public void OnClickText(TextCell cell)
    {
        // The highlighted cell was tapped again, so the selection is cleared.
        if (cell.Frame.activeSelf)
        {
            cell.Frame.SetActive(false);
            this.SubButtonArea.SetActive(false);
            this.currentProcess = null;
        }
        else
        {
            // Only one cell may be highlighted, so every frame is cleared first.
            foreach (Transform child in this.ScrollViewContent.transform)
            {
                //上に追加したゲームオブジェクトの TextCell スクリプトを取得する
                var textCell = child.gameObject.GetComponent<TextCell>();
                textCell.Frame.SetActive(false);

            }
            cell.Frame.SetActive(true);
            this.SubButtonArea.SetActive(true);

            // cell.Index holds the step id, so the matching ProcessDm is looked up in the flat
            // list.
            foreach (var process in this.processes)
            {
                if (process.GetId() == cell.Index)
                {
                    this.currentProcess = process;
                    break;
                }
            }

            var addInner = this.AddInnerButton.GetComponent<Button>();
            // Only IF_AND and IF_OR can hold child steps, so "add inside" is enabled only for those.
            if (this.currentProcess.GetProcessType() == Process.IF_AND ||
                this.currentProcess.GetProcessType() == Process.IF_OR)
            {
                addInner.interactable = true;
            }
            else
            {
                addInner.interactable = false;
            }

            var edit = this.EditButton.GetComponent<Button>();
            // EXIT is stored with an empty value, so there is nothing to edit.
            if (this.currentProcess.GetProcessType() == Process.EXIT)
            {
                edit.interactable = false;
            }
            else
            {
                edit.interactable = true;

            }
        }
    }

    public void OnLongPressText(TextCell cell)
    {
        this.DeleteDialog.Open();
        // Loaded by id from ProcessDm rather than from the flat list; confirming the dialog
        // deletes this step.
        this.currentProcess = ProcessDm.GetProcess(cell.Index);
    }

    /// <summary>
    /// Same hand-off as adding, but the "edit" mode makes EventSelect open the editor for the
    /// selected step's type at once and overwrite its value.
    /// </summary>
    public void OnClickEditButton()
    {
        var async = SceneManager.LoadSceneAsync("Scenes/Make/EventSelect", LoadSceneMode.Additive);
        var disposable = async.AsObservable().Subscribe(_ => {
            var controller = FindObjectOfType<EventSelectController>();
            controller.SetGame(this.game);
            controller.SetScene(this.scene);
            controller.SetItemState(this.itemState);
            controller.SetEvnt(this.evnt);
            controller.SetSelectedProcess(this.currentProcess);
            controller.SetBackScreen(this);
            controller.SetAddEventParams("edit", this.processes);
        });
    }

    public void OnClickDeleteProcessOk()
    {
        this.currentProcess.Delete();
        this.currentProcess = null;
        this.showProcesses();
    }

    private void showProcesses()
    {
        // Old cells are removed before new ones are built from storage.
        foreach (Transform child in this.ScrollViewContent.transform)
        {
            Destroy(child.gameObject);
        }
        var parentProcesses = ProcessDm.GetProcesses(this.evnt.GetId());
        // Reset so showProcessRec can fill it in display order.
        this.processes = new List<ProcessDm>();
        this.showProcessRec(parentProcesses ,0);
        // A rebuild drops any selection, so the sub buttons are hidden and currentProcess is
        // cleared.
        this.SubButtonArea.SetActive(false);
        this.currentProcess = null;
    }

    /// <summary>
    /// Pre-order, depth first: each step is added and drawn before its children, so children
    /// directly follow their parent. The stored level is read by EventSelect to limit IF nesting.
    /// </summary>
    private void showProcessRec(List<ProcessDm> prs, int level)
    {
        foreach (var process in prs)
        {
            process.SetLevel(level);
            this.processes.Add(process);

            var obj = Instantiate(this.TextCellPrefab);
            var cell = obj.GetComponent<TextCell>();
            string before = string.Empty;
            // Four spaces per level; a step at level 2 gets eight leading spaces.
            for (int i = 0; i < level; i++)
            {
                before += "    ";
            }
            cell.Text.text = before + process.GetLabel();
            cell.Index = process.GetId();
            // Passing false keeps the prefab's local layout instead of its world position.
            obj.transform.SetParent(ScrollViewContent.transform, false);

            var longPressButton = obj.GetComponent<LongPressButton>();
            // Each listener captures its own cell, so a tap reports that cell's step.
            longPressButton.onClick.AddListener(() => this.OnClickText(cell));
            longPressButton.onLongPress.AddListener(() => OnLongPressText(cell));

            if (process.GetChildren().Count > 0)
            {
                this.showProcessRec(process.GetChildren(), level + 1);
            }
        }
    }

}
