/*
 * Edits one item state by showing its image on a panel and overlaying one tappable button for each
 * event attached to that state, placed from the event's panel-relative coordinates. Sub-screens
 * open as additive scenes, and once a scene loads its controller is found and given the game, the
 * state and this object as its back screen. When a sub-screen returns, BackedProcess acts on the
 * `mode` string recorded before leaving. The setters must run before Start, because Start draws
 * from itemState at once. Loaded textures go into the inherited tex2ds list, and
 * destroyTex2dsAndSprites runs before each redraw and on destroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UniRx;
using UnityEngine.UI;

public class ItemEditController : BaseController, IBackScreen
{
    public GameObject ItemImage;
    public GameObject Panel;
    public GameObject EventArea;
    public GameObject EventImagePrefab;
    public ConfirmDialog DeleteDialog;

    GameDm game;
    ItemDm item;
    ItemStateDm itemState;
    IBackScreen backScreen;
    EventDm currentEvent;

    /// <summary>
    /// Records what the user last started so that BackedProcess and OnClickDeleteEventOk can
    /// interpret their result. The values are "itemimage" (image picker), "managestate" (state
    /// list) and "event" (delete confirmation).
    /// </summary>
    string mode;

    void Start()
    {
        drawView();

        // The dialog is configured once here. Its confirm handler deletes only when mode is
        // "event".
        DeleteDialog.SetText("削除しますか？");
        DeleteDialog.SetAfterAction(OnClickDeleteEventOk);
        DeleteDialog.Close();
    }

    void Update()
    {

    }

    public void SetGame(GameDm game)
    {
        this.game = game;
    }

    public void SetItem(ItemDm item)
    {
        this.item = item;
    }

    public void SetItemState(ItemStateDm itemState)
    {
        this.itemState = itemState;
    }

    public void SetBackScreen(IBackScreen backScreen)
    {
        this.backScreen = backScreen;
    }

    public void OnClickBackground()
    {
        var panelPos = this.panelPos();
        // A new event is centred on the panel origin. Its width is the item image's width as a
        // fraction of the panel width, and its height comes from that width at a 16:9 ratio.
        // Example: image 800 and panel 1600 give delX 0.5, delY 0.28125, x -0.25 and y -0.140625.
        int centerX = 0;
        int centerY = 0;

        RectTransform panelRect = Panel.GetComponent<RectTransform>();
        RectTransform itemImageRect = ItemImage.GetComponent<RectTransform>();

        float delX = itemImageRect.sizeDelta.x / panelRect.sizeDelta.x;
        float delY = delX * 9f / 16f;
        int itemStateId = itemState.GetId();

        float x = centerX - delX / 2;
        float y = centerY - delY / 2;

        EventDm ev = new EventDm(-1, -1, -1, itemStateId, EventType.NORMAL, x, y, delX, delY);
        // The event is saved and the view redrawn before the edit scene loads, so the new event is
        // already in the list underneath when the editor returns.
        ev.Save();
        Global.changeFlag = true;

        this.drawView();

        SceneManager.LoadSceneAsync("Scenes/Make/EventEdit", LoadSceneMode.Additive).AsObservable().Subscribe(_ =>
        {
            // Runs only after the additive load finishes. It relies on exactly one
            // EventEditController being present among the loaded scenes.
            var eventEditController = GameObject.FindObjectOfType<EventEditController>();
            eventEditController.SetGame(game);
            eventEditController.SetItemState(itemState);
            eventEditController.SetEvent(ev);
            eventEditController.SetBackScreen(this);
        });
    }

    public void OnClickSetItemImageButton()
    {
        SceneManager.LoadSceneAsync("Scenes/Make/ImageList", LoadSceneMode.Additive).AsObservable().Subscribe(_ =>
        {
            var imageListController = GameObject.FindObjectOfType<ImageListController>();
            imageListController.SetGame(game);
            imageListController.SetBackScreen(this);
            imageListController.SetImageType(ImageDm.TYPE_ITEM);

            // mode is set only once the picker has loaded, so BackedProcess later stores the
            // returned id as the state's image.
            mode = "itemimage";
        });
    }

    public void OnClickManageStateButton()
    {
        SceneManager.LoadSceneAsync("Scenes/Make/ItemStateList", LoadSceneMode.Additive).AsObservable().Subscribe(_ =>
        {
            var itemStateListController = GameObject.FindObjectOfType<ItemStateListController>();
            itemStateListController.SetGame(game);
            itemStateListController.SetItem(item);
            itemStateListController.SetBackScreen(this);

            mode = "managestate";
        });
    }

    public void OnClickBackButton()
    {
        // Tells the parent before unloading. ItemListController, which opens this screen, ignores
        // the id and refreshes its list.
        this.backScreen.BackedProcess(-1);
        SceneManager.UnloadSceneAsync("Scenes/Make/ItemEdit");
    }

    public void OnClickEvent(GameObject obj)
    {
        EventDm ev = obj.GetComponent<EventImage>().GetEvent();

        SceneManager.LoadSceneAsync("Scenes/Make/EventEdit", LoadSceneMode.Additive).AsObservable().Subscribe(_ =>
        {
            var eventEditController = GameObject.FindObjectOfType<EventEditController>();
            eventEditController.SetGame(game);
            eventEditController.SetItemState(itemState);
            eventEditController.SetEvent(ev);
            eventEditController.SetBackScreen(this);
        });
    }

    public void OnLongPressEvent(GameObject obj)
    {
        DeleteDialog.Open();
        // The long-pressed event is remembered here, and "event" mode makes the confirm handler
        // delete it.
        currentEvent = obj.GetComponent<EventImage>().GetEvent();
        mode = "event";
    }

    public void OnClickDeleteEventOk()
    {
        switch (mode)
        {
            case "event":
                currentEvent.Delete();
                currentEvent = null;
                break;
            default:
                break;
        }
        drawView();
    }

    /// <summary>
    /// For "itemimage", id is the picked image and is saved on the current state. For
    /// "managestate", id is the chosen or created state, or -1 when the list was left with Back, in
    /// which case the current state is kept. Every case ends in a redraw.
    /// </summary>
    public void BackedProcess(int id)
    {
        switch (mode)
        {
            case "itemimage":
                itemState.SetImageId(id);
                itemState.Save();
                Global.changeFlag = true;

                break;

            case "managestate":
                if(id != -1)
                {
                    itemState = ItemStateDm.GetItemState(id);
                }
                
                break;
            default:
                break;
        }

        drawView();
    }

    /// <summary>
    /// Converts the mouse position into a position relative to the panel, measured from the screen
    /// centre and scaled from canvas size to panel size. Example: on a 1920-wide screen with the
    /// mouse at x 1920, posX is 0.5, which is then multiplied by canvasWidth / panelWidth.
    /// </summary>
    private Vector3 panelPos()
    {
        Vector3 mousePos = Input.mousePosition;

        float posX = (mousePos.x - (Screen.width / 2)) / Screen.width;
        float posY = (mousePos.y - (Screen.height / 2)) / Screen.height;

        RectTransform canvasRect = this.GetComponent<RectTransform>();
        RectTransform panelRect = Panel.GetComponent<RectTransform>();

        Vector2 center = canvasRect.sizeDelta / 2 - panelRect.sizeDelta / 2;

        Vector3 ret = new Vector3(posX * canvasRect.sizeDelta.x / panelRect.sizeDelta.x, posY * canvasRect.sizeDelta.y / panelRect.sizeDelta.y);
        return ret;
    }

    /// <summary>
    /// Clears and rebuilds everything: the old textures are released, the sprite is set or cleared,
    /// the old event buttons are destroyed, and one button is created for each event of the current
    /// state.
    /// </summary>
    void drawView()
    {
        this.destroyTex2dsAndSprites();

        if (itemState.GetImageId() != -1)
        {

            ImageDm image = ImageDm.GetImage(itemState.GetImageId());
            Texture2D tex = ImageUtil.ReadFile(image.GetPath());
            tex2ds.Add(tex);
            Image img = ItemImage.GetComponent<Image>();
            img.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
        }

        else
        {
            Image img = ItemImage.GetComponent<Image>();
            img.sprite = null;
        }

        foreach (Transform n in EventArea.transform)
        {
            GameObject.Destroy(n.gameObject);
        }

        List<EventDm> events = EventDm.GetEventsByItemState(itemState.GetId());

        foreach (EventDm ev in events)
        {
            GameObject obj = GameObject.Instantiate(EventImagePrefab);
            Image im = obj.GetComponent<Image>();
            obj.transform.SetParent(EventArea.transform, false);

            RectTransform panelRect = Panel.GetComponent<RectTransform>();
            float x = ev.GetX();
            float y = ev.GetY();
            float width = ev.GetWidth();
            float height = ev.GetHeight();

            RectTransform eventImageRect = obj.GetComponent<RectTransform>();
            // Event x, y, width and height are fractions of the panel size, and the origin is the
            // panel centre. The button's centre is therefore (x + width/2) and (y + height/2)
            // scaled by the panel size. Example: x -0.25 and width 0.5 place the centre at 0.
            eventImageRect.localPosition = new Vector3((x + width / 2) * panelRect.sizeDelta.x, (y + height / 2) * panelRect.sizeDelta.y, 0);
            eventImageRect.sizeDelta = new Vector3(width * panelRect.sizeDelta.x, height * panelRect.sizeDelta.y);

            EventImage eventImage = obj.GetComponent<EventImage>();
            eventImage.SetEvent(ev);

            LongPressButton btn = obj.GetComponent<LongPressButton>();
            // Each lambda captures that iteration's obj, so every button reports its own event.
            btn.onClick.AddListener(() => {
                this.OnClickEvent(obj);
            });
            btn.onLongPress.AddListener(() => {
                this.OnLongPressEvent(obj);
            });
        }
    }

    /// <summary>
    /// Releases the textures loaded by the last draw when the scene unloads.
    /// </summary>
    void OnDestroy()
    {
        this.destroyTex2dsAndSprites();
    }
}
