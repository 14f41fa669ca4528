/*
 * Edits the condition list of an IF step: Start splits the process's stored value into conditions,
 * and the edit dialog, a long-press delete dialog and the create button add, replace or remove
 * entries, each followed by a full redraw. Start reads process and type, so SetProcess and SetType
 * take effect only when called before it runs. Flag and item pickers load as additive scenes with
 * this controller as their back screen, and their choice returns through BackedProcess.
 * selectedIndex is shared by the handlers: -1 means the next OK appends, any other value is the
 * entry being edited or deleted.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UniRx;

public class IfListController : BaseController, IBackScreen
{
    /// <summary>
    /// Compared against type only in Start to choose the title; any value other than AND shows the
    /// OR title.
    /// </summary>
    public const int AND = 0;
    public const int OR = 1;

    public GameObject ScrollViewContent;
    public GameObject TextCellPrefab;
    public IfDialog EditDialog;
    public AlertDialog ErrorDialog;
    public ConfirmDialog DeleteDialog;

    GameDm game;
    ProcessDm process;
    IBackScreen backScreen;

    List<Cond> conds;
    int selectedIndex;
    int type; //AND or OR

    // Start is called before the first frame update
    void Start()
    {
        selectedIndex = -1;

        conds = new List<Cond>();
        if (process != null)
        {
            // The stored value is the conditions joined by single spaces, the same format
            // OnClickBackButton writes back; each non-empty space-separated token becomes one Cond.
            var condsSrc = process.GetValue().Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var cond in condsSrc)
            {
                conds.Add(new Cond(-1, cond));
            }
        }

        drawView();

        // Appends when selectedIndex is -1 and replaces the entry in place otherwise; both paths
        // redraw so cell indices stay aligned with conds.
        EditDialog.OnClickOk = (value) =>
        {
            if (selectedIndex == -1)
            {
                conds.Add(new Cond(-1, value));

                if (process == null)
                {
                    // Without a process, each confirmed addition ends the screen at once,
                    // returning the list through OnClickBackButton; drawView still runs
                    // afterwards.
                    OnClickBackButton();
                }
            }
            else
            {
                conds[selectedIndex] = new Cond(-1, value);
            }

            drawView();
        };

        EditDialog.OnSelectFlag = () =>
        {
            // The new scene's controller is configured only when the subscription fires after
            // loading; the last one in the returned array is put in select mode.
            var sceneLoad = SceneManager.LoadSceneAsync("Scenes/Make/FlagList", LoadSceneMode.Additive);
            sceneLoad.AsObservable().Subscribe(_ =>
            {
                var objects = GameObject.FindObjectsOfType<FlagListController>();
                var controller = objects[objects.Length - 1];
                controller.SetGame(game);
                controller.SetSelectModeFlag(true);
                controller.SetBackScreen(this);
            });
        };

        EditDialog.OnSelectItem = () =>
        {
            var sceneLoad = SceneManager.LoadSceneAsync("Scenes/Make/ItemListSelect", LoadSceneMode.Additive);
            sceneLoad.AsObservable().Subscribe(_ =>
            {
                var objects = GameObject.FindObjectsOfType<ItemListController>();
                var controller = objects[objects.Length - 1];
                controller.SetGame(game);
                controller.SetSelectModeFlag(true);
                controller.SetBackScreen(this);
            });
        };

        // An empty stored value, or no process at all, opens the dialog straight away.
        if (conds.Count == 0)
        {
            EditDialog.Open();
        }
        else
        {
            EditDialog.Close();
        }
        ErrorDialog.Close();
        DeleteDialog.Close();

        DeleteDialog.SetAfterAction(() =>
        {
            conds.RemoveAt(selectedIndex);
            drawView();
        });

        if (type == AND)
        {
            ChangeTitle("IF分岐作成(AND)", 255, 255, 255);
        }
        else
        {
            ChangeTitle("IF分岐作成(OR)", 255, 255, 255);
        }
    }

    public void SetGame(GameDm game)
    {
        this.game = game;
    }

    public void SetProcess(ProcessDm process)
    {
        this.process = process;
    }

    public void SetType(int value)
    {
        type = value;
    }

    public void SetBackScreen(IBackScreen backScreen)
    {
        this.backScreen = backScreen;
    }

    public void OnClickCreateButton()
    {
        // Resetting to -1 makes the next OnClickOk append instead of replacing the last edited
        // entry.
        selectedIndex = -1;

        EditDialog.Open();
    }

    public void OnClickBackButton()
    {
        var strs = new List<string>();

        foreach (var cond in conds)
        {
            strs.Add(cond.GetValueOrg());
        }

        // Two conditions whose GetValueOrg values are A and B give "A B", the space-joined form
        // Start splits back into entries.
        Transfer.Str = string.Join(" ", strs.ToArray());

        // Transfer.Str is written first so it is already set when the back screen's BackedProcess
        // runs.
        backScreen.BackedProcess(-1);

        SceneManager.UnloadSceneAsync("Scenes/Make/IfList");
    }

    public void OnClickText(TextCell cell)
    {
        EditDialog.Open();

        // The stored index makes OnClickOk replace this entry; the dialog shows the flag when the
        // condition has one, otherwise its item.
        selectedIndex = cell.Index;

        var cond = conds[selectedIndex];

        if (cond.GetFlag() != null)
        {
            EditDialog.SetFlag(cond.GetFlag());
        }
        else
        {
            EditDialog.SetItem(cond.GetItem());
        }

        EditDialog.Dropdown3.value = cond.GetValueIndex();
    }

    public void OnLongPressText(TextCell cell)
    {
        selectedIndex = cell.Index;

        DeleteDialog.SetText("削除しますか？");
        DeleteDialog.Open();
    }

    public void BackedProcess(int id)
    {
        EditDialog.SetSelectedId(id);
    }

    /// <summary>
    /// Numbers cells from 0 so each Index is a position in conds; because of that every change to
    /// conds is followed by a redraw.
    /// </summary>
    void drawView()
    {
        //GameObjectを全削除
        foreach (Transform child in ScrollViewContent.transform)
        {
            Destroy(child.gameObject);
        }

        //GameObjectを作成
        var index = 0;
        foreach (var cond in conds)
        {
            var obj = Instantiate(TextCellPrefab);

            var cell = obj.GetComponent<TextCell>();
            cell.Text.text = cond.GetLabel();
            cell.Index = index;

            obj.transform.SetParent(ScrollViewContent.transform, false);

            // オブジェクトに対してイベントをリッスンする事でクリック処理を実装する
            var button = obj.GetComponent<LongPressButton>();
            button.onClick.AddListener(() => OnClickText(cell));
            button.onLongPress.AddListener(() => OnLongPressText(cell));

            index++;
        }
    }
}
