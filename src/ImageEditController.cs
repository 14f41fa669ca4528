/*
 * Crops the part of a stored image covered by a movable frame and saves it as a new scene-part
 * image of the game, then returns to the previous screen. The caller sets the game, the source
 * ImageDm and the back screen before Start, where showImage reads the source path. The loaded
 * texture and sprite are kept in the base class lists and freed when the object is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class ImageEditController : BaseController
{
    public Image SrcImage; //カメラロールから選択した画像imageobject
    public GameObject RectImage; //型紙rectのゲームオブジェクト
    public IBackScreen backScreen;

    GameDm game;
    ImageDm imageDm;

    // Start is called before the first frame update
    void Start()
    {
        showImage();
    }

    public void SetGame(GameDm game)
    {
        this.game = game;
    }

    public void SetImageDm(ImageDm imageDm)
    {
        this.imageDm = imageDm;
    }

    public void SetBackScreen(IBackScreen backScreen)
    {
        this.backScreen = backScreen;
    }

    public void OnClickCropButton()
    {
        //---------------選択した部分を切り抜く----------
        //カメラロールから選択した画像のテクスチャ
        var tex = SrcImage.sprite.texture;
        //型紙サイズ取得用(Image用でもないのにImageコンポーネントから取得)
        var src_rect = SrcImage.GetComponent<RectTransform>();
        //型紙rectの情報取得。
        var rect_transform = RectImage.GetComponent<RectTransform>();
        //型紙のサイズ
        int image_width = (int)rect_transform.sizeDelta.x;
        int image_height = (int)rect_transform.sizeDelta.y;
        //型紙の中心点のカメラロール画像上の座標
        int x = (int)(RectImage.transform.localPosition.x - image_width / 2 + src_rect.sizeDelta.x / 2);
        int y = (int)(RectImage.transform.localPosition.y - image_height / 2 + src_rect.sizeDelta.y / 2);
        //UIサイズからテクスチャ座標に変換。
        float texx = x / src_rect.sizeDelta.x * tex.width;
        float texy = y / src_rect.sizeDelta.y * tex.height;
        float texwidth = image_width / src_rect.sizeDelta.x * tex.width;
        float texheight = image_height / src_rect.sizeDelta.y * tex.height;
        //GetPixelsで切り抜いてtexturesを生成。
        var colors = tex.GetPixels((int)texx, (int)texy, (int)texwidth, (int)texheight);
        Texture2D texture = new Texture2D((int)texwidth, (int)texheight);
        texture.SetPixels(colors);
        texture.Apply();

        //切り取った画像をimages/1/以下に「image画像のid.jpg」で格納
        {
            // Incremented before the name is built, so the new image takes the new counter value.
            game.IncrementImageCounter();

            // Saved once to obtain its id, which the file path uses, then saved again with that
            // path.
            var image = new ImageDm(-1, game.GetId(), "image" + game.GetImageCounter(), string.Empty, ImageDm.TYPE_SCENE_PART);
            image.Save();

            var path = game.GetId() + "/image" + image.GetId() + ".jpg";
            ImageUtil.WriteFile(path, texture);
            image.SetPath(path);
            image.Save();
        }
        // The crop texture is needed only for writing the file.
        Destroy(texture);

        SceneManager.UnloadSceneAsync("Scenes/Make/ImageEdit");

        // The back screen is told with id -1 after the unload is requested.
        backScreen.BackedProcess(-1);
    }

    public void OnClickBackButton()
    {
        // Unloads by this object's own scene rather than by name.
        SceneManager.UnloadSceneAsync(gameObject.scene);
    }

    void showImage()
    {
        var texture = ImageUtil.ReadFile(imageDm.GetPath());
        // Added to tex2ds, and its sprite to sprites, so OnDestroy releases both through
        // destroyTex2dsAndSprites.
        tex2ds.Add(texture);

        var image = SrcImage.GetComponent<Image>();
        image.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        sprites.Add(image.sprite);

    }

    void OnDestroy()
    {
        destroyTex2dsAndSprites();
    }
}
