/*
 * Edits one scene of a game. Depending on the tap modes, tapping the background adds a normal
 * event or a scene image at the tapped point, stored as fractions of the panel size. It then loads
 * an editor or image list scene additively and wires up that scene's controller once loading
 * finishes. The string field mode records which pending action BackedProcess or the delete
 * confirmation must finish, so each opener sets mode before that callback can arrive. moveEvents
 * caches the scene's left, right and bottom move events. drawView redraws the event markers and
 * image handlers and dims move buttons whose event is absent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UniRx;

public class SceneEditController : SceneViewController, IBackScreen
{
  /// <summary>
  /// These values index TapModeLabels1 in drawView, so they must stay 0 and 1.
  /// </summary>
  public const int TAPMODE1_EVENT = 0;
  public const int TAPMODE1_IMAGE = 1;

  /// <summary>
  /// These values index TapModeLabels2, and OnClickChangeTapModeButton wraps at TAPMODE2_SCALE + 1,
  /// so they must stay contiguous from 0.
  /// </summary>
  public const int TAPMODE2_EDIT = 0;
  public const int TAPMODE2_MOVE = 1;
  public const int TAPMODE2_SCALE = 2;

  public GameObject EventArea;
  public GameObject EventImagePrefab;

  public GameObject SceneImageMenu;
  public Text SceneImageVisibleButtonText;

  public ConfirmDialog DeleteDialog;

  /// <summary>
  /// showMoveButton indexes this array as left 0, right 1, bottom 2. Each button needs a
  /// LongPressButton, ObjTag and CanvasGroup, and its ObjTag.Tag must be one of those three keys
  /// because it is used to look up moveEvents.
  /// </summary>
  public GameObject[] moveButtons;

  public Text TapModeText;

  public AlertDialog OkDialog;

  /// <summary>
  /// Set by a long press on an event marker and consumed by OnClickDeleteEventOk.
  /// </summary>
  private EventDm currentEvent;

  /// <summary>
  /// Set by a background tap, a tap or a long press on an image. It is read by BackedProcess, the
  /// delete confirmation and the visibility toggle.
  /// </summary>
  private SceneImageDm currentSceneImage;

  // 画像選択、イベント削除の区別
  private string mode;

  // 移動ボタンのモード（left,right,bottom）
  private string moveSceneMode;

  // 移動イベント（Key= left or right or bottom)
  private Dictionary<string, EventDm> moveEvents;

  private List<string> TapModeLabels1 = new List<string>() { "イベント", "画像" };
  private List<string> TapModeLabels2 = new List<string>() { "追加編集", "移動", "拡大縮小"  };

  /// <summary>
  /// Both start at 0, which is the event layer in add/edit mode; preTapMode1 lets a repeated press
  /// of the same layer button be detected.
  /// </summary>
  private int tapMode1;
  private int tapMode2;
  private int preTapMode1;

  // Start is called before the first frame update
  void Start()
  {
    // A null entry means the scene has no move event in that direction; showMoveButton and
    // BackedProcess test for it. This must be filled before drawView, which reads it.
    moveEvents = new Dictionary<string, EventDm>();
    moveEvents["left"] = EventDm.GetEventByType(scene.GetId(), EventType.MOVE_LEFT);
    moveEvents["right"] = EventDm.GetEventByType(scene.GetId(), EventType.MOVE_RIGHT);
    moveEvents["bottom"] = EventDm.GetEventByType(scene.GetId(), EventType.MOVE_DOWN);

    foreach (var moveButton in moveButtons)
    {
      // objTag is declared inside the loop, so each listener keeps its own button's tag.
      var longPressButton = moveButton.GetComponent<LongPressButton>();
      var objTag = moveButton.GetComponent<ObjTag>();
      longPressButton.onLongPress.AddListener(() => {
        OnLongPressMoveButton(objTag);
      });
    }

    drawView();
    DeleteDialog.SetAfterAction(OnClickDeleteEventOk);
    DeleteDialog.SetText("削除しますか？");
    DeleteDialog.Close();
    OkDialog.Close();
    SceneImageMenu.SetActive(false);
  }

  // Update is called once per frame
  void Update()
  {

  }

  public int GetTapMode1()
  {
    return tapMode1;
  }

  public int GetTapMode2()
  {
    return tapMode2;
  }

  /// <summary>
  /// Only acts in add/edit mode. The new box is 0.1 of the panel wide and 0.1 * 9 / 16 = 0.05625
  /// high, centred on the tap: a tap at (0.2, 0.1) gives x 0.15, y 0.071875.
  /// </summary>
  public void OnClickBackground()
  {
    if (tapMode2 != TAPMODE2_EDIT) return;
    Vector3 pos = panelPos();
    float px = pos.x;
    float py = pos.y;
    Debug.Log(px + ":" + py);

    float width = 0.1f;
    float height = width * 9 / 16;
    if (tapMode1 == TAPMODE1_EVENT)
    {
      int sceneId = scene.GetId();
      EventDm ev = new EventDm(-1, sceneId, -1, -1, EventType.NORMAL,
        pos.x - width / 2, pos.y - height / 2, width, height
      );

      // 範囲内にイベントがあれば作成しない
      Rect r1 = new Rect(ev.GetX(), ev.GetY(), ev.GetWidth(), ev.GetHeight());
      // Only the markers in EventArea are checked, and these are built only on the event layer,
      // the one this branch runs on. Unity's Rect.Overlaps uses strict comparisons, so a box that
      // merely touches an existing one is still created.
      bool exist = false;
      foreach (Transform eventImgTrans in EventArea.transform)
      {
        var eventImg = eventImgTrans.gameObject.GetComponent<EventImage>();
        EventDm eve = eventImg.GetEvent();
        Rect r2 = new Rect(eve.GetX(), eve.GetY(), eve.GetWidth(), eve.GetHeight());
        if (r1.Overlaps(r2))
        {
          exist = true;
          break;
        }
      }
      if (!exist)
      {
        // Saved and redrawn before the editor opens, so the marker exists; the editor receives the
        // same ev object.
        ev.Save();
        Global.changeFlag = true;
        drawView();
        var asyncLoad = SceneManager.LoadSceneAsync("Scenes/Make/EventEdit", LoadSceneMode.Additive);
        // The controller is looked up only after the additive load completes, since its objects do
        // not exist before then.
        asyncLoad.AsObservable().Subscribe((_) =>
      {
        var eventEditController = GameObject.FindObjectOfType<EventEditController>();
        eventEditController.SetGame(game);
        eventEditController.SetScene(scene);
        eventEditController.SetEvent(ev);
        eventEditController.SetBackScreen(this);
      });
      }
    }
    else
    {
      // 点タップしたら、幅、高さ0.1(なら10分の1)で、さらに位置に表示して、画像選択画面へ
      currentSceneImage = new SceneImageDm(-1, scene.GetId(),
        pos.x - width / 2, pos.y - height / 2,
        width, height,
        -1, SceneImageDm.VISIBLE
      );
      // The record is saved with image id -1 before any image is picked; BackedProcess later sets
      // its image and size.
      currentSceneImage.Save();
      Global.changeFlag = true;
      drawView();

      var asyncLoad = SceneManager.LoadSceneAsync("Scenes/Make/ImageList", LoadSceneMode.Additive);
      asyncLoad.AsObservable().Subscribe((_) =>
      {
        var list = GameObject.FindObjectOfType<ImageListController>();
        list.SetGame(game);
        list.SetImageType(ImageDm.TYPE_SCENE_PART);
        list.SetBackScreen(this);
      });
      // Set synchronously, so BackedProcess resizes this new record when the image list returns.
      mode = "sceneImage";
    }
  }

  public void OnClickSetBackgroundButton()
  {
    var asyncLoad = SceneManager.LoadSceneAsync("Scenes/Make/ImageList", LoadSceneMode.Additive);
    asyncLoad.AsObservable().Subscribe((_) =>
    {
      var list = GameObject.FindObjectOfType<ImageListController>();
      list.SetGame(game);
      list.SetBackScreen(this);
      list.SetImageType(ImageDm.TYPE_SCENE);
      // Here mode is set only once the list has loaded; BackedProcess then stores the returned id
      // as the background image.
      mode = "background";
    });
  }

  public void OnClickSetStartEventButton()
  {
    var asyncLoad = SceneManager.LoadSceneAsync("Scenes/Make/EventEdit", LoadSceneMode.Additive);
    asyncLoad.AsObservable().Subscribe((_) =>
    {
      var eventEditController = GameObject.FindObjectOfType<EventEditController>();
      eventEditController.SetGame(game);
      eventEditController.SetScene(scene);
      var ev = EventDm.GetStartEvent(scene.GetId());
      eventEditController.SetEvent(ev);
      eventEditController.SetBackScreen(this);
    });
  }

  /// <summary>
  /// Pressing the other layer button switches layers and resets to add/edit. Pressing the same one
  /// cycles edit, move, scale, edit. For example, starting on event:edit, pressing image three
  /// times gives image:edit, image:move, then image:scale.
  /// </summary>
  public void OnClickChangeTapModeButton(int mode)
  {
    tapMode1 = mode;
    if (tapMode1 != preTapMode1)
    {
      tapMode2 = TAPMODE2_EDIT;
    }
    else
    {
      tapMode2 = (tapMode2 + 1) % (TAPMODE2_SCALE + 1); // TAPMODE2_EDIT~TAPMODE2_SCALEまで
    }
    preTapMode1 = tapMode1;
    drawView();
  }

  public void OnClickBackButton()
  {
    // Reports -1 to the screen that opened this editor before unloading this scene.
    backScreen.BackedProcess(-1);
    SceneManager.UnloadSceneAsync("Scenes/Make/SceneEdit");
  }

  public void OnClickEvent(GameObject obj)
  {
    EventDm ev = obj.GetComponent<EventImage>().GetEvent();

    var asyncLoad = SceneManager.LoadSceneAsync("Scenes/Make/EventEdit", LoadSceneMode.Additive);
    asyncLoad.AsObservable().Subscribe((_) =>
    {
      var eventEditController = GameObject.FindObjectOfType<EventEditController>();
      eventEditController.SetGame(game);
      eventEditController.SetScene(scene);
      eventEditController.SetEvent(ev);
      eventEditController.SetBackScreen(this);
    });
  }

  public void OnLongPressEvent(GameObject obj)
  {
    DeleteDialog.Open();
    currentEvent = obj.GetComponent<EventImage>().GetEvent();
    // Makes OnClickDeleteEventOk delete currentEvent if the dialog is confirmed.
    mode = "event";
  }

  public void OnClickSceneImage(GameObject obj)
  {
    if (tapMode1 == TAPMODE1_IMAGE) // 画像の時のみ
    {
      currentSceneImage = obj.GetComponent<SceneImage>().GetSceneImage();
      var asyncLoad = SceneManager.LoadSceneAsync("Scenes/Make/ImageList", LoadSceneMode.Additive);
      asyncLoad.AsObservable().Subscribe((_) =>
      {
        var list = GameObject.FindObjectOfType<ImageListController>();
        list.SetGame(game);
        list.SetImageType(ImageDm.TYPE_SCENE_PART);
        list.SetBackScreen(this);
        mode = "sceneImage";
      });
    }
  }

  public void OnLongPressSceneImage(GameObject obj)
  {
    if (tapMode1 == TAPMODE1_IMAGE) // 画像の時のみ
    {
      SceneImageMenu.SetActive(true);
      currentSceneImage = obj.GetComponent<SceneImage>().GetSceneImage();
      showSceneImageLabel();
      mode = "sceneImage";
    }
  }

  private void showSceneImageLabel()
  {
    SceneImageVisibleButtonText.text = "表示/非表示切り替え（"
      + (currentSceneImage.GetVisible() == SceneImageDm.VISIBLE ? "表示" : "非表示")
      + "）";
  }

  public void OnClickChangeVisibleSceneImageButton()
  {
    // (v + 1) % 2 flips 0 to 1 and 1 to 0. The record is saved at once without a redraw, so the
    // menu stays open.
    currentSceneImage.SetVisible((currentSceneImage.GetVisible() + 1) % 2);
    showSceneImageLabel();
    currentSceneImage.Save();
    Global.changeFlag = true;
  }

  public void OnClickDeleteSceneImageButton()
  {
    // Relies on mode "sceneImage" and currentSceneImage set by the long press that opened this
    // menu.
    DeleteDialog.Open();
  }

  public void OnClickCancelMenuSceneImage()
  {
    SceneImageMenu.SetActive(false);
  }

  public void OnClickDeleteEventOk()
  {
    // The action depends on what last set mode. drawView runs afterwards in every case, including
    // a blocked delete or an unknown mode.
    switch (mode)
    {
      case "event":
        currentEvent.Delete();
        currentEvent = null;
        break;
      case "moveScene":
        var moveEvent = moveEvents[moveSceneMode];
        // A null entry means there is nothing to delete for that direction; setting it to null
        // dims the button on redraw.
        if (moveEvent != null)
        {
          moveEvent.Delete();
          moveEvents[moveSceneMode] = null;
        }
        break;
      case "sceneImage":
        // The image is deleted only if CheckDelete allows it for this game; otherwise the record
        // stays and an alert explains it is used by an event.
        if (currentSceneImage.CheckDelete(game.GetId()))
        {
          currentSceneImage.Delete();
          currentSceneImage = null;
        }
        else
        {
          OkDialog.SetText("イベントで使用されているため、削除できません。");
          OkDialog.Open();
        }
        break;
    }
    drawView();
  }

  public void OnClickMoveButton(string buttonType)
  {
    // buttonType becomes the moveEvents key used when the chosen scene comes back through
    // BackedProcess.
    var asyncLoad = SceneManager.LoadSceneAsync("Scenes/Make/SceneListSelect", LoadSceneMode.Additive);
    asyncLoad.AsObservable().Subscribe((_) =>
    {
      var sceneListControllers = GameObject.FindObjectsOfType<SceneListController>();
      // The list that opened this editor can still be loaded alongside the new one, so several
      // SceneListControllers may exist. The code takes the last element found as the newly loaded
      // list.
      var sceneListController = sceneListControllers[sceneListControllers.Length - 1];
      sceneListController.SetGame(game);
      sceneListController.SetSelectModeFlag(true);
      sceneListController.SetBackScreen(this);
      sceneListController.SetSelectedScene(scene);
      mode = "moveScene";
      moveSceneMode = buttonType;
    });
  }

  public void OnLongPressMoveButton(ObjTag tag)
  {
    DeleteDialog.Open();
    moveSceneMode = tag.Tag;
    mode = "moveScene";
  }

  /// <summary>
  /// id is an image id for "background" and "sceneImage", and a scene id for "moveScene". With any
  /// other mode nothing is saved, but the view is still redrawn.
  /// </summary>
  public void BackedProcess(int id)
  {
    switch (mode)
    {
      case "background":
        scene.SetBackgroundImageId(id);
        scene.Save();
        Global.changeFlag = true;
        break;
      case "moveScene":
        var moveTypeEvents = new Dictionary<string, EventType>()
        {
          ["left"] = EventType.MOVE_LEFT,
          ["right"] = EventType.MOVE_RIGHT,
          ["bottom"] = EventType.MOVE_DOWN
        };

        var ev1 = moveEvents[moveSceneMode];
        if (ev1 == null)
        {
          // 移動イベントを作成
          moveEvents[moveSceneMode] = EventDm.CreateMoveEvent(game.GetId(), scene.GetId(), id, moveTypeEvents[moveSceneMode]);
        }
        else
        {
          // The event's first process holds the destination scene id as a string, so retargeting
          // rewrites only that value.
          var processes = ProcessDm.GetProcesses(ev1.GetId());
          processes[0].SetValue("" + id);
          processes[0].Save();
          Global.changeFlag = true;
        }

        // 左移動、右移動の場合は、対になる移動先のシーンにも移動イベントを作成
        if (moveSceneMode != "bottom")
        {
          var moveTypeEvents2 = new Dictionary<string, EventType>()
          {
            ["left"] = EventType.MOVE_RIGHT,
            ["right"] = EventType.MOVE_LEFT
          };

          var ev2 = EventDm.GetEventByType(id, moveTypeEvents2[moveSceneMode]);
          if (ev2 == null)
          {
            EventDm.CreateMoveEvent(game.GetId(), id, scene.GetId(), moveTypeEvents2[moveSceneMode]);
          }
        }
        break;
      case "sceneImage":
        var path = ImageDm.GetImage(id).GetPath();
        var tex = ImageUtil.ReadFile(path);
        var bgImgTex = BackgroundImage.GetComponent<Image>().sprite.texture;
        // The width fraction is the image width over the background texture width. The height
        // fraction is the image height over that width times 16/9. With a 1920 px wide background
        // and a 480x270 image this gives 0.25 and about 0.079.
        float displayWidthRate = (float)tex.width / bgImgTex.width;
        float displayHeightRate = (float)tex.height / (bgImgTex.width * 16f / 9f);

        // The box is resized around its current centre. A box at x 0.15 with width 0.1 has centre
        // 0.2, and a new width of 0.25 gives x 0.075.
        float centerX = currentSceneImage.GetX() + currentSceneImage.GetWidth() / 2;
        float centerY = currentSceneImage.GetY() + currentSceneImage.GetHeight() / 2;
        currentSceneImage.SetX(centerX - displayWidthRate / 2);
        currentSceneImage.SetY(centerY - displayHeightRate / 2);
        currentSceneImage.SetWidth(displayWidthRate);
        currentSceneImage.SetHeight(displayHeightRate);
        currentSceneImage.SetImageId(id);
        currentSceneImage.Save();
        Global.changeFlag = true;
        // The texture is only read for its pixel size, so it is destroyed here.
        Destroy(tex);
        break;
    }
    drawView();
  }

  /// <summary>
  /// This inverts drawView's placement. localPosition is the box centre in pixels, converted back
  /// to panel fractions. With a 1000x562.5 panel, a 100x56.25 item at (200, 50) gives x 0.15, y
  /// about 0.039, and width and height 0.1 each.
  /// </summary>
  public void SaveEvent(GameObject eventImage)
  {
    var ei = eventImage.GetComponent<EventImage>();
    var ev = ei.GetEvent();

    var rect = eventImage.GetComponent<RectTransform>();
    var width = rect.sizeDelta.x;
    var height = rect.sizeDelta.y;
    var panelRect = Panel.GetComponent<RectTransform>();
    float x = (eventImage.transform.localPosition.x - width / 2) / panelRect.sizeDelta.x;
    float y = (eventImage.transform.localPosition.y - height / 2) / panelRect.sizeDelta.y;
    float width2 = width / panelRect.sizeDelta.x;
    float height2 = height / panelRect.sizeDelta.y;
    ev.SetX(x);
    ev.SetY(y);
    ev.SetWidth(width2);
    ev.SetHeight(height2);
    ev.Save();
    Global.changeFlag = true;
  }

  /// <summary>
  /// This uses the same centre-to-corner conversion as SaveEvent, applied to a scene image record.
  /// </summary>
  public void SaveSceneImage(GameObject sceneImage)
  {
    // オブジェクトのサイズを取得
    var si = sceneImage.GetComponent<SceneImage>();
    var sim = si.GetSceneImage();

    var rect = sceneImage.GetComponent<RectTransform>();
    var width = rect.sizeDelta.x;
    var height = rect.sizeDelta.y;
    var panelRect = Panel.GetComponent<RectTransform>();
    float x = (sceneImage.transform.localPosition.x - width / 2) / panelRect.sizeDelta.x;
    float y = (sceneImage.transform.localPosition.y - height / 2) / panelRect.sizeDelta.y;
    float width2 = width / panelRect.sizeDelta.x;
    float height2 = height / panelRect.sizeDelta.y;
    sim.SetX(x);
    sim.SetY(y);
    sim.SetWidth(width2);
    sim.SetHeight(height2);
    sim.Save();
    Global.changeFlag = true;
  }

  /// <summary>
  /// The mouse offset from the screen centre is taken as a fraction of the screen, then scaled by
  /// the ratio of this object's rect to the panel. On a 1920x1080 screen a tap at (1440, 540) gives
  /// 0.25, 0; with a 1920 wide root and a 960 wide panel, x becomes 0.5.
  /// </summary>
  private Vector3 panelPos()
  {
    Vector3 posOrigin = Input.mousePosition;
    float px = (posOrigin.x - Screen.width / 2) / Screen.width;
    float py = (posOrigin.y - Screen.height / 2) / Screen.height;
    RectTransform parentRect = GetComponent<RectTransform>();
    RectTransform panelRect = Panel.GetComponent<RectTransform>();
    var diffCenter = parentRect.sizeDelta / 2 - panelRect.sizeDelta / 2;
    return new Vector3(px * parentRect.sizeDelta.x / panelRect.sizeDelta.x, py * parentRect.sizeDelta.y / panelRect.sizeDelta.y);
  }

  public override void drawView()
  {
    base.drawView();
    foreach (Transform imageTransform in ImageArea.transform)
    {
      var item = imageTransform.gameObject;
      var image = item.GetComponent<Image>();
      var sceneImage = item.GetComponent<SceneImage>();
      // Outside add/edit mode, and on the event layer, images stop taking raycasts, so their tap
      // and long press handlers are not reached.
      if (tapMode2 != TAPMODE2_EDIT)
      {
        image.raycastTarget = false;
      }
      if (tapMode1 == TAPMODE1_EVENT)
      {
        sceneImage.FrameImage.SetActive(false);
      }

      LongPressButton longPressButton = item.GetComponent<LongPressButton>();
      if (tapMode1 == TAPMODE1_EVENT)
      {
        item.GetComponent<Image>().raycastTarget = false;
      }
      // Listeners are added to every child of ImageArea on each redraw.
      longPressButton.onClick.AddListener(() =>
      {
        OnClickSceneImage(item);
      });

      longPressButton.onLongPress.AddListener(() =>
      {
        OnLongPressSceneImage(item);
      });

    }

    // Markers are removed on every redraw and rebuilt only on the event layer, so the image layer
    // shows none.
    foreach (Transform imageTransform in EventArea.transform)
    {
      Destroy(imageTransform.gameObject);
    }
    if (tapMode1 == TAPMODE1_EVENT)
    {
      var events = EventDm.GetEventsByType(scene.GetId(), EventType.NORMAL);
      foreach (var ev in events)
      {
        GameObject item = Instantiate(EventImagePrefab);
        var image = item.GetComponent<Image>();
        if (tapMode2 != TAPMODE2_EDIT)
        {
          image.raycastTarget = false;
        }
        item.transform.SetParent(EventArea.transform, false);

        RectTransform parentRect = Panel.GetComponent<RectTransform>();
        float x = ev.GetX();
        float y = ev.GetY();
        float width = ev.GetWidth();
        float height = ev.GetHeight();
        var itemRect = item.GetComponent<RectTransform>();
        // The stored x, y mark the box corner, so the centre is corner plus half size, scaled by
        // the panel size.
        itemRect.localPosition = new Vector3((x + width / 2) * parentRect.sizeDelta.x, (y + height / 2) * parentRect.sizeDelta.y, 0);
        itemRect.sizeDelta = new Vector3(width * parentRect.sizeDelta.x, height * parentRect.sizeDelta.y);

        var eventImage = item.GetComponent<EventImage>();
        eventImage.SetEvent(ev);

        LongPressButton longPressButton = item.GetComponent<LongPressButton>();
        longPressButton.onClick.AddListener(() =>
        {
          OnClickEvent(item);
        });

        longPressButton.onLongPress.AddListener(() =>
        {
          OnLongPressEvent(item);
        });
      }
    }

    // 移動ボタンの初期化
    showMoveButton("left");
    showMoveButton("right");
    showMoveButton("bottom");

    // Shows the current modes, for example "画像:移動".
    TapModeText.text = TapModeLabels1[tapMode1] + ":" + TapModeLabels2[tapMode2];
    // Every redraw closes the scene image menu, including those after a delete or a BackedProcess.
    SceneImageMenu.SetActive(false);
  }

  /// <summary>
  /// Only alpha changes, so a dimmed button still takes taps and long presses; a tap is how a
  /// missing move event gets created.
  /// </summary>
  private void showMoveButton(string type)
  {
    var EventIndexs = new Dictionary<string, int>()
    {
      ["left"] = 0,
      ["right"] = 1,
      ["bottom"] = 2
    };

    var moveButton = moveButtons[EventIndexs[type]];
    var canvasGroup = moveButton.GetComponent<CanvasGroup>();
    if (moveEvents[type] != null)
    {
      canvasGroup.alpha = 1f;
    }
    else
    {
      canvasGroup.alpha = 0.3f;
    }
  }
}
