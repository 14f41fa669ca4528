/*
 * Draws a scene of a game being edited: its background and its scene images, read through ImageDm
 * and SceneImageDm. drawView reads the scene, so SetScene must be called first. Textures and
 * sprites made here go into tex2ds and sprites from BaseController and are released through
 * destroyTex2dsAndSprites when the background is replaced and on destroy.
 */
using UnityEngine;
using UnityEngine.UI;

public class SceneViewController : BaseController {
  public GameObject BackgroundImage;
  public GameObject Panel;
  public GameObject ImageArea;
  public GameObject SceneImagePrefab;

  protected GameDm game;
  protected SceneDm scene;
  protected IBackScreen backScreen;

  void Start () {
  }

  void Update () {
    
  }

  public void SetGame(GameDm game) {
    this.game = game;
  }

  public void SetScene(SceneDm scene) {
    this.scene = scene;
  }

  public void SetBackScreen(IBackScreen backScreen) {
    this.backScreen = backScreen;
  }

  public void CreateBackgroundImage(int backgroundImageId) {
    // The previous background's texture and sprite are released before the new one is made.
    destroyTex2dsAndSprites();
    ImageDm image = ImageDm.GetImage(backgroundImageId);
    Texture2D tex = ImageUtil.ReadFile(image.GetPath());
    tex2ds.Add(tex);

    var backgroundImage = BackgroundImage.GetComponent<Image>();
    // The sprite covers the whole texture with its pivot at the bottom left.
    backgroundImage.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
    sprites.Add(backgroundImage.sprite);
  }

  public virtual void drawView() {
    // -1 means no background, and the previous sprite is left in place.
    if (scene.GetBackgroundImageId() != -1) {
      CreateBackgroundImage(scene.GetBackgroundImageId());
    }

    foreach (Transform n in ImageArea.transform) {
      GameObject.Destroy(n.gameObject);
    }
    var images = SceneImageDm.GetSceneImages(scene.GetId());

    foreach (SceneImageDm image in images) {
      GameObject obj = Instantiate(SceneImagePrefab);
      var unityImage = obj.GetComponent<Image>();
      var sceneImage = obj.GetComponent<SceneImage>();
      sceneImage.SetSceneImage(image);
      obj.transform.SetParent(ImageArea.transform, false);
      var rt = Panel.GetComponent<RectTransform>();
      float x = image.GetX();
      float y = image.GetY();
      float width = image.GetWidth();
      float height = image.GetHeight();

      var rt2 = obj.GetComponent<RectTransform>();
      // Image values are fractions of the panel: x 0.25, width 0.5 and panel width 600 give local
      // x 300 and width 300, set through sizeDelta.
      rt2.localPosition = new Vector3((x + width / 2) * rt.sizeDelta.x, (y + height / 2) * rt.sizeDelta.y, 0);
      rt2.sizeDelta = new Vector3(width * rt.sizeDelta.x, height * rt.sizeDelta.y);
    }
  }

  void OnDestroy() {
    destroyTex2dsAndSprites();
  }
}
