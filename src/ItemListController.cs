/*
 * Lists one game's items, each with the image of its start state. Tapping an item opens its editor
 * or, in select mode, returns the item's id to the caller. The game, the flags and the back
 * references must be set before Start, because Start draws the list. Outside select mode, a long
 * press stores currentItem and opens a menu, and the rename and delete dialogs then act on that
 * stored item. Child screens return through BackedProcess, which only refreshes the list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UniRx;

public class ItemListController : BaseController, IBackScreen
{
    public GameObject ImageTextCellPrefab;
    public GameObject ScrollViewContent;
    public GameObject MenuDialog;
    public TextInputDialog ItemNameDialog;
    public ConfirmDialog DeleteDialog;
    public AlertDialog ErrorDialog;

    GameDm game;
    /// <summary>
    /// When true, picking or creating an item unloads this scene and passes the item id back
    /// instead of opening the editor. Long press is then neither wired nor handled.
    /// </summary>
    bool selectModeFlag;
    IBackScreen backScreen;
    /// <summary>
    /// Optional. If set, it is notified when this screen is left with Back.
    /// </summary>
    IBackDoNothing backDoNothing;
    ItemDm currentItem;

    void Start()
    {
        this.showItems();

        DeleteDialog.SetAfterAction(OnClickDeleteOk);
        DeleteDialog.Close();
        ErrorDialog.Close();
        ItemNameDialog.Close();
        MenuDialog.SetActive(false);

        if (this.selectModeFlag)
        {
            // Select mode only changes the title colour and text.
            ChangeTitle("アイテム選択", 0, 128, 255);
        }

        ItemNameDialog.SetText("アイテム名を入力してください。");
        ItemNameDialog.SetMaxSize(20);
        // Renames whichever item was long-pressed last, then saves and redraws.
        ItemNameDialog.SetAfterAction((text) =>
        {
            this.currentItem.SetName(text);
            this.currentItem.Save();
            Global.changeFlag = true;
            this.showItems();
        });
    }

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

    public void OnClickItem(GameObject obj)
    {
        ImageTextCell cell = obj.GetComponent<ImageTextCell>();
        ItemDm item = ItemDm.GetItem(cell.GetId());
        if (this.selectModeFlag)
        {
            // The unload is asynchronous, so the caller's BackedProcess runs while this scene is
            // still present.
            SceneManager.UnloadSceneAsync(this.gameObject.scene);
            backScreen.BackedProcess(item.GetId());
        }
        else
        {
            SceneManager.LoadSceneAsync("Scenes/Make/ItemEdit", LoadSceneMode.Additive).AsObservable().Subscribe(_ =>
            {
                var itemEditController = GameObject.FindObjectOfType<ItemEditController>();
                itemEditController.SetGame(game);
                itemEditController.SetItem(item);
                // The editor always starts on the item's start state.
                itemEditController.SetItemState(item.GetStartState());
                itemEditController.SetBackScreen(this);
            });
        }
    }

    public void OnClickCreateItem()
    {
        // The item is created before branching. It therefore stays in the game whether it is
        // returned in select mode or opened in the editor.
        ItemDm item = ItemDm.CreateItem(game, null);
        if (this.selectModeFlag)
        {
            SceneManager.UnloadSceneAsync(this.gameObject.scene);
            backScreen.BackedProcess(item.GetId());
        }
        else
        {
            SceneManager.LoadSceneAsync("Scenes/Make/ItemEdit", LoadSceneMode.Additive).AsObservable().Subscribe(_ =>
            {
                var itemEditController = GameObject.FindObjectOfType<ItemEditController>();
                itemEditController.SetGame(game);
                itemEditController.SetItem(item);
                itemEditController.SetItemState(item.GetStartState());
                itemEditController.SetBackScreen(this);
            });
        }
    }

    public void OnLongPress(GameObject go)
    {
        if (!this.selectModeFlag)
        {
            ImageTextCell cell = go.GetComponent<ImageTextCell>();
            this.currentItem = ItemDm.GetItem(cell.GetId());
            MenuDialog.SetActive(true);
        }
    }

    public void OnClickCancelMenu()
    {
        MenuDialog.SetActive(false);
    }

    public void OnClickChangeItemName()
    {
        MenuDialog.SetActive(false);
        ItemNameDialog.Open();
    }

    public void OnClickDeleteItem()
    {
        MenuDialog.SetActive(false);
        DeleteDialog.Open();
        // The text includes the name of the item being deleted, taken from currentItem.
        DeleteDialog.SetText(this.currentItem.GetName() + "\n削除しますか？");
    }

    public void OnClickDeleteOk()
    {
        // Items that CheckDelete rejects are kept, and an error is shown. currentItem is left set
        // in that case.
        if (this.currentItem.CheckDelete())
        {
            this.currentItem.Delete();
            this.currentItem = null;
            this.showItems();
        }
        else
        {
            ErrorDialog.Open();
            ErrorDialog.SetText("既に使用されているため、削除できません。");
        }
    }

    public void OnClickBackButton()
    {
        SceneManager.UnloadSceneAsync(this.gameObject.scene);
        if (this.backDoNothing != null)
        {
            this.backDoNothing.BackDoNothing();
        }
        // In select mode, Back does not call backScreen.BackedProcess. Only backDoNothing, if
        // present, is notified.
        if (!this.selectModeFlag)
        {
            this.backScreen.BackedProcess(-1);
        }
    }

    public void BackedProcess(int id)
    {
        this.showItems();
    }

    /// <summary>
    /// Cells and their textures are destroyed before the game's items are re-read, so each call
    /// reflects the current stored data.
    /// </summary>
    private void showItems()
    {
        foreach (Transform n in ScrollViewContent.transform)
        {
            GameObject.Destroy(n.gameObject);
        }
        destroyTex2dsAndSprites();

        List<ItemDm> items = ItemDm.GetItems(this.game.GetId());

        foreach (ItemDm im in items)
        {
            GameObject obj = GameObject.Instantiate(ImageTextCellPrefab);
            ImageTextCell cell = obj.GetComponent<ImageTextCell>();

            cell.SetParams(im.GetId(), im.GetName(), null);

            ItemStateDm state = ItemStateDm.GetItemState(im.GetStartStateId());
            // An image id of -1 means the start state has no image, so the cell is left without
            // one.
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
                this.OnClickItem(obj);
            });
            // Long press is only wired outside select mode, which matches the guard in
            // OnLongPress.
            if (!this.selectModeFlag)
            {
                btn.onLongPress.AddListener(() => {
                    this.OnLongPress(obj);
                });
            }
        }
    }

    void OnDestroy()
    {
        this.destroyTex2dsAndSprites();
    }
}
