/*
 * Plays an escape game: it builds scenes, flags and images from a RootDto, draws the current
 * scene, and turns clicks into event processes that Process runs, calling back into the public
 * flag, item, image, message and sound methods here. Start reads game and gameId, so they take
 * effect only if set before it runs. With a GameDm the DTO is built at once; otherwise the game
 * and each image are fetched through FirebaseUtil, and CreateGameElements runs once every texture
 * has arrived. While a message is shown, a click only hides it and resumes eventQueue. Once the
 * clear area is open, clicks routed through continueEvent do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Firebase.Storage;

public class GamePlayController : MonoBehaviour {
  public Image BackgroundImage;
  public GameObject LeftButton;
  public GameObject RightButton;
  public GameObject BottomButton;
  public GameObject TextBackImage;
  public GameObject MessageText;
  public GameObject ItemCursor;
  public GameObject BlackBackImage;
  public Image ItemLargeImage;
  public GameObject[] ItemImages;
  public GameObject ImagePrefab;
  public GameObject DetailCanvas;
  public GameObject panel;
  public Text DebugText;
  public GameObject ClearArea;
  public GameObject DownloadDialog;
  public Text DownloadProgress;
  public Button TweetButton;
  public Button LikeButton;
  public ConfirmDialog MessageDialog;
  private GameDm game;
  private RootDto data;
  private string gameId;
  /// <summary>
  /// Keyed by flag id and filled in CreateGameElements with value 0 and flag false; the flag
  /// accessors throw for an id not in data.flags.
  /// </summary>
  private Dictionary<int, Flag> flags = new Dictionary<int, Flag>();
  /// <summary>
  /// Inventory in pickup order; slot i of ItemImages shows items[i], and the cursor indices below
  /// are positions in this list.
  /// </summary>
  private List<Item> items = new List<Item>();
  private Dictionary<int, Scene> scenes = new Dictionary<int, Scene>();
  private Scene currentScene;
  /// <summary>
  /// Rebuilt by showScene, so ShowImage, HideImage and ChangeImage only reach images of the current
  /// scene.
  /// </summary>
  private Dictionary<int, GameObject> sceneImages = new Dictionary<int, GameObject>();
  private Dictionary<int, SceneImageDto> sceneImageDtos = new Dictionary<int, SceneImageDto>();
  private Dictionary<int, ImageDto> images = new Dictionary<int, ImageDto>();
  private Item currentItem;
  private Process process;
  private float prevX;
  private float prevY;
  /// <summary>
  /// -1 means no slot is selected; prevItemCursorIndex keeps the previous click so a second click
  /// on the same slot opens the large view.
  /// </summary>
  private int itemCursorIndex = -1;
  private int prevItemCursorIndex = -1;
  /// <summary>
  /// Slot currently enlarged, -1 when the large view is closed.
  /// </summary>
  private int shownItemIndex = -1;
  /// <summary>
  /// Textures keyed by the image path string from the data, handed to data.Init before the game is
  /// built.
  /// </summary>
  private Dictionary<string, Texture2D> textureDic = new Dictionary<string, Texture2D>();
  /// <summary>
  /// Remaining processes of the running event; Process.Run consumes it by ref, and continueEvent
  /// resumes it after a message is dismissed.
  /// </summary>
  private List<ProcessDto> eventQueue;
  /// <summary>
  /// Firebase downloads finished so far, used for the progress text.
  /// </summary>
  private int count;
  private IBackScreen backScreen;

  void Start () {
    BackgroundImage.gameObject.SetActive(false);
    ClearArea.SetActive(false);
    ItemCursor.SetActive(false);
    BlackBackImage.SetActive(false);
    HideMessage();
    MessageDialog.Close();
    foreach (var image in ItemImages) {
      image.SetActive(false);
    }
    // Created before either branch because showScene runs each scene's start event through it.
    this.process = new Process(this);
    if (this.game != null) {
      try {
        this.data = this.game.CreateDto();
        var json = JsonUtility.ToJson(this.data);
      } catch (Exception e) {
        DebugText.gameObject.SetActive(true);
        DebugText.text = e.Message;
        // The error is shown on screen first, then rethrown.
        throw e;
      }
      CreateGameElements();
    } else {
      // Stays visible until CreateGameElements or showDownloadError hides it.
      DownloadDialog.SetActive(true);
      var util = new FirebaseUtil((v) => {
        v.DownloadGame(this.gameId, (data) => {
          this.data = data;
          this.count = 0;
          if (data == null) {
            showDownloadError();
            return;
          }
          // All downloads start at once and may finish in any order; finishLoadImageFb builds the
          // game when the last one arrives.
          for (int i = 0; i < data.GetImages().Count; i++) {
            loadImageFb(v, data.GetImages(), i);
          }
        });
      });
    }
  }

  IEnumerator loadGame(string url) {
    UnityWebRequest www = UnityWebRequest.Get(url);
    www.certificateHandler = new EGMCertificateHandler();
    www.SetRequestHeader("Content-Type", "application/json");
    www.downloadHandler = new DownloadHandlerBuffer();
    yield return www.SendWebRequest(); 
    if (www.isNetworkError || www.isHttpError) {
      print(www.error);
    } else {
      string buffer = www.downloadHandler.text;
      print(buffer);
      this.data = JsonUtility.FromJson<RootDto>(buffer);
      this.textureDic = new Dictionary<string, Texture2D>();
      StartCoroutine(loadImage(this.data.GetImages(), 0));
    }
    www.Dispose();
  }

  /// <summary>
  /// Downloads the images one at a time; when index reaches the list length the textures are handed
  /// to data.Init and the game is built.
  /// </summary>
  IEnumerator loadImage(List<string> images, int index) {
    if (images.Count <= index) {
      data.Init(this.textureDic);
      CreateGameElements();
      yield break;
    }
    // The server name is the second '/'-separated part of the stored path, e.g. "a/b.png" gives
    // "b.png".
    string imageName = images[index].Split(new char[] { '/' })[1];
    UnityWebRequest www = new UnityWebRequest(PersistentUtil.GetBaseUrl() + "api/gameimage/" + this.gameId + "/" + imageName);
    www.certificateHandler = new EGMCertificateHandler();
    www.downloadHandler = new DownloadHandlerBuffer();
    yield return www.SendWebRequest();
    // Uses the index of the image just fetched, e.g. index 3 of 8 gives 37.5, cut at '.' to "37%".
    DownloadProgress.text = ((float)index / images.Count * 100).ToString().Split(new char[] {'.'})[0] + "%";
    if (www.isNetworkError || www.isHttpError) {
        print(www.error);
    }
    else {
      Texture2D tex = new Texture2D(1, 1);

      tex.LoadImage(www.downloadHandler.data);
      this.textureDic.Add(images[index], tex);
      // The next image is requested only after this one succeeds; an error stops the chain and
      // the game is never built.
      StartCoroutine(loadImage(images, index + 1));
    }
    www.Dispose();
  }

  void loadImageFb(FirebaseUtil fv, List<string> images, int index) {
    // Same path split as loadImage.
    string imageName = images[index].Split(new char[] { '/' })[1];
    fv.DownloadImage(this.gameId, imageName, (tex) => {
      // A failed download adds nothing and does not advance the count: the game is not built and
      // the failure is shown.
      if (tex != null) {
        textureDic.Add(images[index], tex);
        finishLoadImageFb(images);
      } else {
        showDownloadError();
      }
    });
  }

  void showDownloadError() {
    DownloadDialog.SetActive(false);
    DebugText.gameObject.SetActive(true);
    DebugText.text = "ダウンロードに失敗しました。";
  }

  /// <summary>
  /// Progress e.g. count 3 of 4 gives 75, shown as "75%". Dictionary.Add in loadImageFb throws if
  /// the same path appears twice in the list.
  /// </summary>
  void finishLoadImageFb(List<string> images) {
    count++;
    DownloadProgress.text = ((float)count / images.Count * 100).ToString().Split(new char[] {'.'})[0] + "%";
    if (textureDic.Count == images.Count) {
      data.Init(this.textureDic);
      CreateGameElements();
    }
  }

  /// <summary>
  /// Any duplicate id or a startSceneId missing from the scenes throws; the message is put in
  /// DebugText before rethrowing.
  /// </summary>
  void CreateGameElements() {
    BackgroundImage.gameObject.SetActive(true);
    DownloadDialog.SetActive(false);
    try {
      foreach (var dto in data.scenes) {
        this.scenes.Add(dto.id, new Scene(dto));
      }
      foreach (var dto in data.flags) {
        this.flags.Add(dto.id, new Flag(dto.type, 0, false));
      }
      foreach (var dto in data.images) {
        this.images.Add(dto.id, dto);
      }
      this.currentScene = this.scenes[data.startSceneId];

      // Cleared before showScene because the start scene's event may open a message of its own.
      HideMessage();
      showScene(this.currentScene);
    } catch (Exception e) {
      DebugText.gameObject.SetActive(true);
      DebugText.text = e.Message;
      throw e;
    }
  }

  public void SetGame(GameDm game) {
    this.game = game;
  }

  public void SetGameId(string gameId) {
    this.gameId = gameId;
  }

  public void SetBackScreen(IBackScreen backScreen) {
    this.backScreen = backScreen;
  }
  
  /// <summary>
  /// Navigation goes through continueEvent, so a click while a message is open dismisses it instead
  /// of moving; showScene only shows a button whose target id is not -1.
  /// </summary>
  public void OnClickLeftButton() {
    continueEvent(() => {
      this.MoveScene(this.currentScene.GetSceneDto().leftSceneId);
    });
  }
  
  public void OnClickRightButton() {
    continueEvent(() => {
      MoveScene(this.currentScene.GetSceneDto().rightSceneId);
    });
  }

  public void OnClickBottomButton() {
    continueEvent(() => {
      MoveScene(this.currentScene.GetSceneDto().bottomSceneId);
    });
  }

  /// <summary>
  /// Converts the click into panel coordinates and runs every click event of the scene whose rect
  /// contains it, in list order; each match replaces eventQueue with its own queue.
  /// </summary>
  public void OnClickBackground() {
    continueEvent(() => {
      Vector3 pos = this.panelPos();
      float panelX = pos.x;
      float panelY = pos.y;
      this.prevX = panelX;
      this.prevY = panelY;

      var point = new Vector2(panelX, panelY);
      foreach (var ev in this.currentScene.GetSceneDto().clickEvents) {
        if (ev.clickRect.GetRect().Contains(point)) {
          this.eventQueue = this.process.MakeRunProcess(this.data, ev.processes, true);
          this.process.Run(ref this.eventQueue);
        }
      }
    });
  }

  /// <summary>
  /// First click on a slot moves the cursor; a second click on the same slot opens the large view.
  /// Clicks on 2 then 2 call showLargeItem(2); clicks on 1 then 2 only move the cursor.
  /// </summary>
  public void OnClickItem(int itemIndex) {
    continueEvent(() => {
      ItemCursor.SetActive(true);
      itemCursorIndex = itemIndex;
      Debug.Log(itemCursorIndex.ToString() + ":" + prevItemCursorIndex.ToString());
      if (itemCursorIndex == prevItemCursorIndex) {
        showLargeItem(itemIndex);
      }
      ItemCursor.transform.position = ItemImages[itemIndex].transform.position;
      prevItemCursorIndex = itemCursorIndex;
    });
  }

  /// <summary>
  /// Needs currentItem, so it is only meaningful while the large view is open; the Vector3 position
  /// converts to a Vector2 for Contains.
  /// </summary>
  public void OnClickLargeImage() {
    continueEvent(() => {
      Vector3 pos = this.panelPos();
      foreach (var ev in this.currentItem.GetEvents()) {
        if (ev.clickRect.GetRect().Contains(pos)) {
          this.eventQueue = this.process.MakeRunProcess(this.data, ev.processes, true);
          this.process.Run(ref this.eventQueue);
        }
      }
      this.prevX = pos.x;
      this.prevY = pos.y;
    });
  }

  /// <summary>
  /// Bypasses continueEvent: it hides any message without resuming eventQueue, and clears
  /// currentItem so ChangeItemState does nothing until an item is enlarged again.
  /// </summary>
  public void OnClickItemClose() {
    HideMessage();
    shownItemIndex = -1;
    currentItem = null;
    BlackBackImage.SetActive(false);
  }

  /// <summary>
  /// On confirm, backScreen receives -1 and the play scene is unloaded.
  /// </summary>
  public void OnClickBackButton() {
    MessageDialog.SetText("前の画面に戻りますか？");
    MessageDialog.SetAfterAction(() => {
      if (backScreen != null) {
        backScreen.BackedProcess(-1);
      }
      SceneManager.UnloadSceneAsync("Scenes/Play/GamePlay");
    });
    MessageDialog.Open();
  }

  public void OnClickLikeButton() {
    // Disabled before sending so it can't be pressed again; sendLike re-enables it only on
    // failure, and a success is stored by LikeDm so showClearArea keeps it disabled.
    this.LikeButton.interactable = false;
    StartCoroutine(sendLike());
  }

  IEnumerator sendLike() {
    // PUT with a JSON body holding only the game id.
    UnityWebRequest www = new UnityWebRequest(PersistentUtil.GetBaseUrl() + "api/like", "PUT");
    www.certificateHandler = new EGMCertificateHandler();
    www.SetRequestHeader("Content-Type", "application/json");
    string json = JsonUtility.ToJson(new GameHeaderDto() {
      gameId = this.gameId
    });
    byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
    www.uploadHandler = new UploadHandlerRaw(bodyRaw);
    www.downloadHandler = new DownloadHandlerBuffer();
    yield return www.SendWebRequest();

    if (www.isNetworkError || www.isHttpError) {
      print(www.error);
      this.LikeButton.interactable = true;
    } else {
      LikeDm.SaveId(this.gameId);
      print("ok");
    }
    www.Dispose();
  }

  public void OnClickTweetButton() {
    // gameName can hold parts separated by "<sbsep>"; the first part is the title. The game id is
    // escaped inside the page link, then the whole message is escaped again as the text parameter.
    var title = data.gameName.Split(new string[] {"<sbsep>"}, StringSplitOptions.None)[0];
    var message = title + "をクリアした! " + PersistentUtil.GetBaseUrl() + "game/" + WWW.EscapeURL(this.gameId) + " #脱出ゲームメーカー";
    Application.OpenURL("https://twitter.com/intent/tweet?text=" + WWW.EscapeURL(message));
  }

  /// <summary>
  /// An unknown id throws; the scene's start event runs again every time the scene is entered.
  /// </summary>
  public void MoveScene(int sceneId) {
    this.currentScene = this.scenes[sceneId];
    this.showScene(this.currentScene);
  }

  /// <summary>
  /// The text box is at least 100 high and the background 50 taller: preferredHeight 160 gives 160
  /// and 210, preferredHeight 60 gives 100 and 150.
  /// </summary>
  public void ShowMessage(string message) {
    TextBackImage.SetActive(true);
    MessageText.SetActive(true);
    Text text = MessageText.GetComponent<Text>();
    text.text = message;
    Vector2 size = text.rectTransform.sizeDelta;
    RectTransform back = TextBackImage.GetComponent<RectTransform>();
    Vector2 newSize;
    if (text.preferredHeight > 100) {
      newSize = new Vector2(size.x, text.preferredHeight);
    }
    else {
      newSize = new Vector2(size.x, 100);
    }
    text.rectTransform.sizeDelta = newSize;
    back.sizeDelta = newSize + new Vector2(0, 50);
  }

  public void HideMessage() {
    TextBackImage.SetActive(false);
    MessageText.SetActive(false);
  }
  
  public void SetFlagBool(int id, bool value) {
    this.flags[id].SetFlag(value);
  }

  public bool GetFlagBool(int id) {
    return this.flags[id].GetFlag();
  }

  public void SetFlagInt(int id, int value) {
    this.flags[id].SetValue(value);
  }

  public int GetFlagInt(int id) {
    return this.flags[id].GetValue();
  }

  public bool HasItem(int itemId) {
    foreach (var item in items) {
      if (item.GetId() == itemId) {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// True only when the item is held and its slot is under the cursor. With items holding ids 5 and
  /// 9 and the cursor on 1, id 9 gives true and id 5 false.
  /// </summary>
  public bool IsUseItem(int itemId) {
    int index = -1;
    for (int i = 0; i < items.Count; i++) {
      if (itemId == this.items[i].GetId()) {
        index = i;
      }
    }
    return index > -1 && index == itemCursorIndex;
  }

  /// <summary>
  /// Picking up an item already held does nothing; an id absent from data.items passes null to
  /// Item.
  /// </summary>
  public void GetItem(int itemId) {
    foreach (var item in this.items) {
      if (item.GetId() == itemId) {
        return;
      }
    }
    this.items.Add(new Item(selectItemDto(itemId)));
    showItems();
  }

  /// <summary>
  /// Later items shift one slot left and the slots are redrawn.
  /// </summary>
  public void DeleteItem(int itemId) {
    Item deletedItem = null;
    foreach (var item in this.items) {
      if (item.GetId() == itemId) {
        deletedItem = item;
      }
    }
    if (deletedItem != null) {
      this.items.Remove(deletedItem);
    }
    showItems();
  }
  
  /// <summary>
  /// Acts only on the enlarged item, then redraws the large view and the slots with the sprite for
  /// the new state.
  /// </summary>
  public void ChangeItemState(int state) {
    if (currentItem == null) {
      return;
    }
    currentItem.SetState(state);
    if (shownItemIndex != -1) {
      showLargeItem(shownItemIndex);
    }
    showItems();
  }

  public void ShowImage(int sceneImageId) {
    // Written to the DTO as well, so when showScene rebuilds this scene later the image keeps this
    // visibility.
    sceneImageDtos[sceneImageId].visible = true;
    sceneImages[sceneImageId].SetActive(true);
  }

  public void HideImage(int sceneImageId) {
    sceneImageDtos[sceneImageId].visible = false;
    sceneImages[sceneImageId].SetActive(false);
  }

  public void ChangeImage(int sceneImageId, int imageId) {
    sceneImages[sceneImageId].GetComponent<Image>().sprite = images[imageId].GetSprite();
  }

  /// <summary>
  /// The id is looked up in SoundList for a file under Resources/Sounds; the clip replaces whatever
  /// this object's AudioSource was playing.
  /// </summary>
  public void PlaySound(string id) {
    AudioClip clip = Resources.Load("Sounds/" + SoundList.GetShared().sounds[id]["fileName"], typeof(AudioClip)) as AudioClip;
    AudioSource source = gameObject.GetComponent<AudioSource>();
    source.clip = clip;
    source.Play();
  }

  private ItemDto selectItemDto(int itemId) {
    foreach (var item in this.data.items) {
      if (item.id == itemId) {
        return item;
      }
    }
    return null;
  }

  private void showItems() {
    // Slots past items.Count are hidden; items beyond ItemImages.Length are held but not shown.
    for (int i = 0; i < ItemImages.Length; i++) {
      GameObject obj = ItemImages[i];
      if (i <= items.Count - 1) {
        obj.SetActive(true);
        Image image = obj.GetComponent<Image>();
        image.sprite = items[i].GetSprite();
      }
      else {
        obj.SetActive(false);
      }
    }
  }

  private void showLargeItem(int itemIndex) {
    shownItemIndex = itemIndex;
    currentItem = items[itemIndex];
    BlackBackImage.SetActive(true);
    ItemLargeImage.sprite = currentItem.GetSprite();
  }

  private void showScene(Scene scene) {
    BackgroundImage.sprite = scene.GetSceneDto().GetBgImage();

    this.sceneImages = new Dictionary<int, GameObject>();
    this.sceneImageDtos = new Dictionary<int, SceneImageDto>();
    foreach (Transform n in DetailCanvas.transform) {
      // Destroy takes effect at the end of the frame, so old children linger briefly beside the
      // new ones.
      GameObject.Destroy(n.gameObject);
    }

    foreach (var dto in scene.GetSceneDto().images) {
      GameObject obj = Instantiate(this.ImagePrefab);
      sceneImages.Add(dto.id, obj);
      sceneImageDtos.Add(dto.id, dto);
      var image = obj.GetComponent<Image>();
      obj.transform.SetParent(this.DetailCanvas.transform, false);
      image.sprite = dto.GetSprite();

      var rtPanel = panel.GetComponent<RectTransform>();
      var rtImage = obj.GetComponent<RectTransform>();
      float centerX = dto.rect.x + dto.rect.width / 2;
      float centerY = dto.rect.y + dto.rect.height / 2;
      RectTransform canvasRect = this.DetailCanvas.GetComponent<RectTransform>();
      // The rect is scaled by the panel size: x 0.1, width 0.2 and panel width 800 give centerX
      // 0.2 and local x 160, and a horizontal scale of 0.2*800/100 = 1.6; the vertical position is
      // offset by DetailCanvas's own y.
      rtImage.localPosition = new Vector3(centerX * rtPanel.sizeDelta.x, centerY * rtPanel.sizeDelta.y - canvasRect.localPosition.y, 0);
      rtImage.localScale = new Vector3(dto.rect.width * rtPanel.sizeDelta.x / 100, dto.rect.height * rtPanel.sizeDelta.y / 100, 0);

      obj.SetActive(dto.visible);
    }

    // Hidden before the start event runs, then shown per neighbour id; -1 means no neighbour.
    LeftButton.SetActive(false);
    RightButton.SetActive(false);
    BottomButton.SetActive(false);
    this.eventQueue = this.process.MakeRunProcess(this.data, scene.GetSceneDto().startEvent.processes, true);
    this.process.Run(ref this.eventQueue);
    
    if (scene.GetSceneDto().id != this.data.endSceneId) {
      if (scene.GetSceneDto().leftSceneId != -1) {
        LeftButton.SetActive(true);
      }
      if (scene.GetSceneDto().rightSceneId != -1) {
        RightButton.SetActive(true);
      }
      if (scene.GetSceneDto().bottomSceneId != -1) {
        BottomButton.SetActive(true);
      }
    }
    else {
      // The end scene shows no buttons; a local game is marked cleared and saved.
      if (game != null) {
        game.SetClearFlag(true);
        game.Save();
      }

      // If the start event left a message open, continueEvent opens the clear area after the
      // message is dismissed and the queue is empty.
      if (!MessageText.activeSelf) {
        this.showClearArea();
      }
    }
  }

  /// <summary>
  /// Maps the mouse into panel units: on a 1000-wide screen a click at x 750 is 0.25 from centre;
  /// with canvas width 1000 and panel width 800 that gives 0.3125.
  /// </summary>
  private Vector3 panelPos() {
    Vector3 clickPos = Input.mousePosition;
    float screenCenterX = (clickPos.x - Screen.width / 2) / Screen.width;
    float screenCenterY = (clickPos.y - Screen.height / 2) / Screen.height;

    RectTransform canvasRect = this.GetComponent<RectTransform>();
    RectTransform panelRect = panel.GetComponent<RectTransform>();
    Vector2 wPos = canvasRect.sizeDelta / 2 - panelRect.sizeDelta / 2;
    return new Vector3(screenCenterX * canvasRect.sizeDelta.x / panelRect.sizeDelta.x, screenCenterY * canvasRect.sizeDelta.y / panelRect.sizeDelta.y);
  }

  private void continueEvent(Action action) {
    // Taken before Run because the resumed process may move to another scene.
    int sceneId = this.currentScene.GetSceneDto().id;
    if (ClearArea.activeSelf) {
      return;
    }
    if (TextBackImage.activeSelf) {
      HideMessage();
      this.process.Run(ref this.eventQueue);
      if (this.eventQueue.Count == 0 && sceneId == this.data.endSceneId) {
        this.showClearArea();
      }
    } else {
      action();
    }
  }

  private void showClearArea() {
    // Tweet and like appear only for a downloaded game; like stays disabled if this game was
    // already liked.
    bool flg = (this.game == null);
    this.TweetButton.gameObject.SetActive(flg);
    this.LikeButton.gameObject.SetActive(flg);
    if (flg) {
      this.LikeButton.interactable = !LikeDm.ExistsId(this.gameId);
    }
    ClearArea.SetActive(true);
  }

  void OnDestroy() {
    // data is null when the game was never downloaded.
    if (data != null) {
      data.DestroyTex();
    }
  }
}
