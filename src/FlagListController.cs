/*
 * Lists a game's flags filtered by type and lets the user create, rename, retype and delete them,
 * or in select mode pick one and return its id. showFlags rebuilds the list from FlagDm using the
 * type dropdown and stores each flag's id in its cell. In select mode a tap unloads this scene and
 * passes the id to the back screen's BackedProcess; otherwise it opens the edit dialog. SetGame
 * must be called before Start, which reads the game id to list flags.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UniRx;

public class FlagListController : BaseController
{
    /// <summary>
    /// Positions in the type dropdown; showFlags compares TypeDropdown.value to them.
    /// </summary>
    public const int ALL = 0;
    public const int FLAG = 1;
    public const int NUMBER = 2;

    public GameObject ScrollViewContent;
    public Dropdown TypeDropdown;
    public GameObject TextCellPrefab;
    public GameObject EditDialog;
    public InputField FlagNameInputField;
    public Toggle TypeToggle;
    public AlertDialog ErrorDialog;
    public ConfirmDialog DeleteDialog;

    private GameDm game;
    /// <summary>
    /// When true, a tap returns a flag to the back screen instead of editing it.
    /// </summary>
    private bool selectModeFlag;
    private IBackScreen backScreen;
    /// <summary>
    /// Optional; when set, backing out also tells the opener to close.
    /// </summary>
    private IBackDoNothing backDoNothing;
    private FlagDm currentFlag;

    // Start is called before the first frame update
    void Start()
    {
        this.DeleteDialog.SetText("削除しますか？");
        this.DeleteDialog.SetAfterAction(this.OnClickDeleteOk);
        this.showFlags();
        this.ErrorDialog.Close();
        this.DeleteDialog.Close();

        if (this.selectModeFlag)
        {
            this.ChangeTitle("フラグ選択", 0, 128, 255);
        }
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void SetGame(GameDm game)
    {
        this.game = game;
    }

    public void SetSelectModeFlag(bool flag)
    {
        this.selectModeFlag = flag;
    }

    public void SetBackScreen(IBackScreen backScreen)
    {
        this.backScreen = backScreen;
    }

    public void SetBackDoNothing(IBackDoNothing backDoNothing)
    {
        this.backDoNothing = backDoNothing;
    }

    /// <summary>
    /// Fixes the filter and locks the dropdown, so a picker shows only flags of the required type.
    /// </summary>
    public void SetFlagType(int type)
    {
        this.TypeDropdown.value = type;
        this.TypeDropdown.interactable = false;
    }

    public void OnChangeTypeDropdown()
    {
        this.showFlags();
    }

    public void OnClickCreateFlag()
    {
        this.EditDialog.SetActive(true);
        // The new flag has id -1 and is not saved until the edit dialog's OK; the toggle starts
        // off, which means a boolean flag.
        this.currentFlag = new FlagDm(-1, this.game.GetId(), string.Empty, -1);
        this.FlagNameInputField.text = string.Empty;
        this.TypeToggle.isOn = false;
    }

    public void OnClickBackButton()
    {
        SceneManager.UnloadSceneAsync("Scenes/Make/FlagList");
        // An opener in edit mode closes itself as well.
        if (this.backDoNothing != null) {
            this.backDoNothing.BackDoNothing();
        }
        // Outside select mode the back screen is told to refresh; in select mode no id is
        // returned.
        if (!this.selectModeFlag) {
            this.backScreen.BackedProcess(-1);
        }
    }

    public void OnClickText(TextCell cell)
    {
        if (this.selectModeFlag){
            // Unloads the scene this object belongs to, then returns the flag id.
            SceneManager.UnloadSceneAsync(this.gameObject.scene);
            this.backScreen.BackedProcess(cell.Index);
        }else {
            this.EditDialog.SetActive(true);
            this.currentFlag = FlagDm.GetFlag(cell.Index);
            this.FlagNameInputField.text = this.currentFlag.GetName();
            this.TypeToggle.isOn = this.currentFlag.GetFlagType() == FlagDm.FlagNumber;
            
        }
    }

    public void OnLongPressText(TextCell cell)
    {
        this.DeleteDialog.Open();
        this.currentFlag = FlagDm.GetFlag(cell.Index);
    }

    public void OnClickEditCancel()
    {
        this.EditDialog.SetActive(false);
    }

    public void OnClickEditOk()
    {
        // An empty name is ignored and the dialog stays open.
        if (FlagNameInputField.text != string.Empty)
        {
            this.EditDialog.SetActive(false);
            this.currentFlag.SetName(FlagNameInputField.text);
            // Toggle on stores a number flag and off stores a boolean flag.
            var type = TypeToggle.isOn ? FlagDm.FlagNumber : FlagDm.FlagBool;
            this.currentFlag.SetFlagType(type);
            this.currentFlag.Save();
            Global.changeFlag = true;
            this.showFlags();
        }
    }

    public void OnClickDeleteOk()
    {
        // Deletion is refused with an error when CheckDelete fails; the error text says the flag
        // is already in use.
        if (this.currentFlag.CheckDelete())
        {
            this.currentFlag.Delete();
            this.currentFlag = null;
            this.showFlags();
        }
        else
        {
            this.ErrorDialog.SetText("既に使用されているため、削除できません。");
            this.ErrorDialog.Open();
        }
    }

    private void showFlags()
    {
        foreach (Transform child in this.ScrollViewContent.transform)
        {
            Destroy(child.gameObject);
        }
        var flags = new List<FlagDm>();
        if (this.TypeDropdown.value == FlagListController.ALL)
        {
            flags = FlagDm.GetFlags(this.game.GetId());
        }
        else if (this.TypeDropdown.value == FlagListController.FLAG)
        {
            flags = FlagDm.GetFlagsByType(this.game.GetId(), FlagDm.FlagBool);
        }
        else
        {
            flags = FlagDm.GetFlagsByType(this.game.GetId(), FlagDm.FlagNumber);
        }

        foreach (var flag in flags)
        {
            var obj = Instantiate(this.TextCellPrefab);
            var cell = obj.GetComponent<TextCell>();
            cell.Text.text = flag.GetName();
            // The cell keeps the flag id, which is used for lookups on tap and long press.
            cell.Index = flag.GetId();
            obj.transform.SetParent(ScrollViewContent.transform, false);

            var button = obj.GetComponent<LongPressButton>();
            button.onClick.AddListener(() => this.OnClickText(cell));
            button.onLongPress.AddListener(() => OnLongPressText(cell));
        }
        this.EditDialog.SetActive(false);
    }
}
