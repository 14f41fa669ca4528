/*
 * Lists the states of one item, marks the item's start state, and returns a chosen or newly
 * created state id to the back screen. ItemEditController switches to the returned state, or keeps
 * its own when it receives -1. Outside select mode, a long press stores currentItemState and opens
 * a menu to make that state the start state or to delete it. The game, the item and the back
 * screen must be set before Start, because Start draws the list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ItemStateListController : BaseController, IBackScreen
{
    public GameObject ImageTextCellPrefab;
    public GameObject ScrollViewContent;
    public ConfirmDialog ItemDeleteDialog;
    public GameObject MenuDialog;
    public AlertDialog ErrorDialog;
    GameDm game;
    ItemDm item;
    bool selectModeFlag;
    IBackScreen backScreen;
    IBackDoNothing backDoNothing;
    ItemStateDm currentItemState;

    void Start()
    {
        this.showItemStates();
        ItemDeleteDialog.SetAfterAction(OnClickDeleteOk);
        ItemDeleteDialog.SetText("削除しますか？");
        ErrorDialog.Close();
        ItemDeleteDialog.Close();

        if (this.selectModeFlag)
        {
            ChangeTitle("アイテム状態選択", 0, 128, 255);
        }
    }

    public void SetGame(GameDm game)
    {
        this.game = game;
    }

    public void SetItem(ItemDm item)
    {
        this.item = item;
    }

    public void SetBackScreen(IBackScreen backScreen)
    {
        this.backScreen = backScreen;
    }

    public void SetBackDoNothing(IBackDoNothing backDoNothing)
    {
        this.backDoNothing = backDoNothing;
    }

    public void SetSelectModeFlag(bool value)
    {
        this.selectModeFlag = value;
    }

    public void OnClickBackButton()
    {
        // -1 signals that nothing was chosen, and the caller then keeps its current state.
        this.backScreen.BackedProcess(-1);
        SceneManager.UnloadSceneAsync(this.gameObject.scene);
        if (this.backDoNothing != null)
        {
            this.backDoNothing.BackDoNothing();
        }
    }

    public void OnClickItemState(GameObject obj)
    {
        ImageTextCell cell = obj.GetComponent<ImageTextCell>();
        ItemStateDm state = ItemStateDm.GetItemState(cell.GetId());

        SceneManager.UnloadSceneAsync(this.gameObject.scene);
        this.backScreen.BackedProcess(state.GetId());

    }

    public void OnClickCreateItemState()
    {
        // The new state is created and its id returned at once. The list is not redrawn because
        // this scene is unloading.
        currentItemState = ItemStateDm.CreateItemState(null, game.GetId(), item);
        SceneManager.UnloadSceneAsync(this.gameObject.scene);
        this.backScreen.BackedProcess(currentItemState.GetId());
    }

    public void OnLongPress(GameObject go)
    {
        if (!this.selectModeFlag)
        {
            MenuDialog.SetActive(true);
            ImageTextCell cell = go.GetComponent<ImageTextCell>();
            this.currentItemState = ItemStateDm.GetItemState(cell.GetId());
        }
    }

    public void OnClickDeleteOk()
    {
        // A state that CheckDelete rejects is kept, and an error is shown.
        if (this.currentItemState.CheckDelete())
        {
            this.currentItemState.Delete();
            this.currentItemState = null;
            this.showItemStates();
        }
        else
        {
            ErrorDialog.Open();
            ErrorDialog.SetText("既に使用されているため、削除できません。");
        }
    }

    public void OnClickMenuCancel()
    {
        MenuDialog.SetActive(false);
    }

    public void OnClickMenuStartStateButton()
    {
        MenuDialog.SetActive(false);
        // The start-state change is saved on the item. The redraw then moves the start mark and
        // closes the menu.
        item.SetStartStateId(currentItemState.GetId());
        item.Save();
        Global.changeFlag = true;
        this.showItemStates();
    }

    public void OnClickMenuDeleteButton()
    {
        MenuDialog.SetActive(false);
        ItemDeleteDialog.Open();
    }

    /// <summary>
    /// Stores the returned id as the image of currentItemState, which must already be set, then
    /// saves and redraws.
    /// </summary>
    public void BackedProcess(int id)
    {
        currentItemState.SetImageId(id);
        currentItemState.Save();

        Global.changeFlag = true;
        this.showItemStates();
    }

    private void showItemStates()
    {

        foreach (Transform n in ScrollViewContent.transform)
        {
            GameObject.Destroy(n.gameObject);
        }
        destroyTex2dsAndSprites();

        List<ItemStateDm> states = ItemStateDm.GetItemStates(item.GetId());

        foreach (ItemStateDm state in states)
        {
            GameObject obj = GameObject.Instantiate(ImageTextCellPrefab);
            ImageTextCell cell = obj.GetComponent<ImageTextCell>();

            // Only the state whose id equals the item's start state id gets the mark.
            if (state.GetId() == item.GetStartStateId())
            {
                cell.StartMark.SetActive(true);
            }

            cell.SetParams(state.GetId(), state.GetName(), null);

            // -1 means the state has no image.
            if (state.GetImageId() != -1)
            {
                ImageDm cim = ImageDm.GetImage(state.GetImageId());
                var tex = ImageUtil.ReadFile(cim.GetPath());

                tex2ds.Add(tex);
                cell.SetImage(tex);
            }

            obj.transform.SetParent(ScrollViewContent.transform, false);

            LongPressButton btn = obj.GetComponent<LongPressButton>();
            btn.onClick.AddListener(() => {
                this.OnClickItemState(obj);
            });

            if (!this.selectModeFlag)
            {
                btn.onLongPress.AddListener(() => {
                    this.OnLongPress(obj);
                });
            }
        }

        // Hiding the menu here closes it after every redraw, including those after deleting a
        // state or changing the start state.
        MenuDialog.SetActive(false);

    }

    void OnDestroy()
    {
        this.destroyTex2dsAndSprites();
    }
}
