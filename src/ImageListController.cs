/*
 * Lists a game's images of the type chosen in a dropdown, and lets the user return one to a back
 * screen, select one for editing, delete one after a usage check, or add images by camera or from
 * the camera roll. currentTypes maps dropdown positions to image types: the three general types by
 * default, or scene part and default scene part after SetImageType(TYPE_SCENE_PART). A camera-roll
 * picture arrives through the picker callback set in Awake, is scaled into tmpImage, previewed in
 * the frame by drawCameraRollImage and written as a new image on OK. Cell textures are tracked in
 * the base lists and released by removeImages on every rebuild and on destroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Kakera;
using System.IO;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UniRx;

public class ImageListController : BaseController, IBackScreen
{
    public GameObject ImageTextCellPrefab;
    public GameObject ScrollViewContent;
    public Dropdown TypeDropdown;
    public Text DebugText;
    public GameObject CreateButton;
    public GameObject NewButtonArea;
    public GameObject SubButtonArea;
    public ConfirmDialog DeleteDialog;
    public AlertDialog ErrorDialog;
    public GameObject CameraRollButton;

    //image投稿用のやつ
    public Unimgpicker imagePicker;
    public GameObject ImageDialog; //カメラロール用のダイアログ
    public GameObject CameraRollImage; //カメラロールの画像表示エリア 型紙的な何か

    GameDm game;
    IBackScreen backScreen;
    ImageDm currentImage;

    /// <summary>
    /// Indexed by image type value in SetImageType, not by dropdown position, so its order follows
    /// the TYPE_ values.
    /// </summary>
    string[] typeLabels = { "シーン", "シーン部品" , "アイテム" , "シーン部品(デフォルト)" };
    /// <summary>
    /// currentTypes points at one of these two arrays; dropdown position i shows images of type
    /// currentTypes[i].
    /// </summary>
    int[] typesForOther = { ImageDm.TYPE_SCENE, ImageDm.TYPE_SCENE_PART, ImageDm.TYPE_ITEM };
    int[] typesForScenePart = { ImageDm.TYPE_SCENE_PART, ImageDm.TYPE_SCENE_PART_DEFAULT };
    int[] currentTypes;
    bool scenePartFlag = false;


    //カメラロール画像格納場所
    Texture2D tmpImage;
    /// <summary>
    /// The file the picker produced; it is deleted after the image is saved on OK.
    /// </summary>
    string tmpPath;

    // Start is called before the first frame update
    void Start()
    {
        DeleteDialog.SetText("削除しますか？");
        DeleteDialog.SetAfterAction(OnClickDeleteDialogOk);
        ErrorDialog.Close();
        DeleteDialog.Close();

        if (backScreen != null)
        {
            ChangeTitle("画像選択", 0, 128, 255);
        }

        // Keeps the array chosen by SetImageType when that ran before Start.
        if(currentTypes == null)
        {
            currentTypes = typesForOther;
        }
        ImageDialog.SetActive(false);

        showImages();
    }

    private void Awake()
    {
        //投稿を選択した時にコールバックが呼ばれる場所を指定しておく
        imagePicker.Completed += (string path) =>
        {
            tmpPath = path;


            ImageDialog.SetActive(true);

            //カメラロールから持ってきた画像
            tmpImage = ImageUtil.ReadFileAbsPath(path);
            //型紙サイズから左上を0,0とした画像のサイズの計算
            int width;
            int height;
            // Scales so the shorter side becomes 579, keeping the aspect with integer maths:
            // 1000x2000 gives 579x1158, 2000x1000 gives 1158x579.
            if (tmpImage.width < tmpImage.height)
            {
                width = 579;
                height = 579 * tmpImage.height / tmpImage.width;
            }
            else
            {
                height = 579;
                width = 579 * tmpImage.width / tmpImage.height;
            }

            TextureScale.Bilinear(tmpImage, width, height);

            drawCameraRollImage();
        };
    }

    void Update()
    {
    }

    public void SetGame(GameDm value)
    {
        this.game = value;
    }

    public void SetBackScreen(IBackScreen backScreen)
    {
        this.backScreen = backScreen;
    }

    public void SetImageType(int type)
    {
        // Scene-part mode swaps the dropdown to the two scene-part types and disables both
        // creation buttons; showImages re-enables the camera-roll button whenever the scene-part
        // entry is chosen.
        if (type == ImageDm.TYPE_SCENE_PART)
        {
            scenePartFlag = true;
            currentTypes = typesForScenePart;

            TypeDropdown.value = 0;

            TypeDropdown.ClearOptions();

            List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();
            foreach (var type2 in currentTypes)
            {
                options.Add(new Dropdown.OptionData(typeLabels[type2]));
            }

            TypeDropdown.AddOptions(options);

            CreateButton.GetComponent<Button>().interactable = false;
            CameraRollButton.GetComponent<Button>().interactable = false;
        }
        else 
        {
            // Otherwise the type value is used directly as the dropdown position and the dropdown
            // is locked.
            TypeDropdown.value = type;
            TypeDropdown.interactable = false;
        }
    }

    public void OnChangeTypeDropdown()
    {
        // currentTypes is null until SetImageType or Start assigns it, so changes before that draw
        // nothing.
        if(currentTypes != null)
        {
            showImages();
        }
    }

    public void OnClickBack()
    {
        SceneManager.UnloadSceneAsync("Scenes/Make/ImageList");
    }

    public void OnClickImage(GameObject obj)
    {
        var cell = obj.GetComponent<ImageTextCell>();

        //もし画像選択モードだったら
        if (backScreen != null)
        {
            // The unload is requested before the back screen receives the chosen id.
            SceneManager.UnloadSceneAsync("Scenes/Make/ImageList");
            backScreen.BackedProcess(cell.GetId());
        }
        //ただの閲覧モードだったら
        else if (TypeDropdown.value == 0)
        {
            // Tapping the selected cell again deselects it and brings back the new-image buttons;
            // at dropdown positions other than 0 taps do nothing here.
            if (cell.IsSelected())
            {
                cell.SetSelected(false);
                NewButtonArea.SetActive(true);
                SubButtonArea.SetActive(false);
            }
            else
            {
                foreach (Transform child in ScrollViewContent.transform)
                {
                    // Every cell is deselected, its frame hidden with it.
                    child.gameObject.GetComponent<ImageTextCell>().SetSelected(false);
                }

                //現在の画像
                cell.SetSelected(true);
                NewButtonArea.SetActive(false);
                SubButtonArea.SetActive(true);
                //currentImageはどこでも使う
                currentImage = ImageDm.GetImage(cell.GetId());
            }
        }

    }

    public void OnLongPress(GameObject obj)
    {
        DeleteDialog.Open();

        var cell = obj.GetComponent<ImageTextCell>();
        // Stored for OnClickDeleteDialogOk, which acts on currentImage when the dialog is
        // confirmed.
        currentImage = ImageDm.GetImage(cell.GetId());
    }

    public void OnClickCreateImage()
    {
        var sceneLoad = SceneManager.LoadSceneAsync("Scenes/Make/CameraTest", LoadSceneMode.Additive);

        sceneLoad.AsObservable().Subscribe(_ =>
        {
            var controller = GameObject.FindObjectOfType<CameraTestController>();
            controller.SetGame(game);
            controller.SetBackScreen(this);
            // Passes the dropdown position, not the mapped entry of currentTypes.
            controller.SetType(TypeDropdown.value);
        });
    }

    public void OnClickCameraRollButton()
    {
        //読み込み後、Awakeで設定したコールバックが呼ばれる
        imagePicker.Show("画像を選んでください。", "tmpimage", 1024);
    }

    public void OnClickEditImage()
    {
        var sceneLoad = SceneManager.LoadSceneAsync("Scenes/Make/ImageEdit", LoadSceneMode.Additive);

        sceneLoad.AsObservable().Subscribe(_ =>
        {
            var controller = GameObject.FindObjectOfType<ImageEditController>();

            controller.SetGame(game);
            // currentImage is the one selected in OnClickImage, or the last long-pressed one.
            controller.SetImageDm(currentImage);
            controller.SetBackScreen(this);
        });
    }

    public void OnClickDeleteDialogOk()
    {
        // When CheckDelete refuses, the image is kept and the error dialog explains it is in use.
        if (currentImage.CheckDelete())
        {
            currentImage.Delete();
            currentImage = null;

            showImages();
        }
        else
        {
            ErrorDialog.SetText("既に使用されているため、削除できません。");
            ErrorDialog.Open();
        }
    }

    public void OnClickImageDialogOk()
    {
        var area = CameraRollButton.GetComponent<RectTransform>();
        Texture2D texture;

        //シーン部品の場合、座標調整が必要かどうか判定 シーン部品の場合だけカメラロールの画像使う。
        if (currentTypes[TypeDropdown.value] == ImageDm.TYPE_SCENE_PART && area.sizeDelta.x > tmpImage.width && area.sizeDelta.y > tmpImage.height)
        {
             texture= tmpImage;
        }
        else
        {
             texture= CameraRollImage.GetComponent<Image>().sprite.texture;
        }
        //撮影した画像をimages/に「image画像のid」で格納
        game.IncrementImageCounter();

        // Saved first to get an id for the path, then saved again with it; the file is written
        // only after both saves.
        var image = new ImageDm(-1, game.GetId(), "image" + game.GetImageCounter(), string.Empty, currentTypes[TypeDropdown.value]);
        image.Save();

        var path = game.GetId() + "/image" + image.GetId();
        image.SetPath(path);
        image.Save();

        ImageUtil.WriteFile(path, texture);
        // The picker's temporary file is removed once the texture is written.
        ImageUtil.DeleteFileAbsPath(tmpPath);

        showImages();

        // tmpImage and the preview sprite and texture are not in the tracked lists, so they are
        // destroyed here after the list is rebuilt.
        Destroy(tmpImage);
        if (CameraRollImage.GetComponent<Image>().sprite != null)
        {
            if (CameraRollImage.GetComponent<Image>().sprite.texture != null)
            {
                Destroy(CameraRollImage.GetComponent<Image>().sprite.texture);
            }

            Destroy(CameraRollImage.GetComponent<Image>().sprite);
        }
        ImageDialog.SetActive(false);
    }

    /// <summary>
    /// Releases the same objects as OK but writes nothing.
    /// </summary>
    public void OnClickImageDialogCancel()
    {
        //tmpImageをテクスチャとするイメージを削除
        Destroy(tmpImage);
        
        if (CameraRollImage.GetComponent<Image>().sprite != null)
        {
            if (CameraRollImage.GetComponent<Image>().sprite.texture != null)
            {
                Destroy(CameraRollImage.GetComponent<Image>().sprite.texture);
            }

            Destroy(CameraRollImage.GetComponent<Image>().sprite);
        }
        ImageDialog.SetActive(false);
    }

    public void OnClickImageDialogRotate()
    {
        // Rotate yields a new texture; the old tmpImage is destroyed and the preview redrawn from
        // the new one.
        var texture = ImageUtil.Rotate(tmpImage);
        Destroy(tmpImage);
        tmpImage = texture;
        drawCameraRollImage();
    }

    public void BackedProcess(int id)
    {
        // Any return from a child screen reloads the list; the id is not used.
        showImages();
    }

    void showImages()
    {
        // Clears old cells and their textures first, so the textures read below replace those of
        // the previous list.
        removeImages();

        var images = ImageDm.GetImagesInGame(game.GetId(), currentTypes[TypeDropdown.value]);

        foreach (var image in images)
        {
            var texture = ImageUtil.ReadFile(image.GetPath());
            // Tracked so removeImages and OnDestroy can free it.
            tex2ds.Add(texture);

            var obj = Instantiate(ImageTextCellPrefab);

            var cell = obj.GetComponent<ImageTextCell>();
            cell.SetParams(image.GetId(), image.GetName(), null);
            cell.SetImage(texture);

            obj.transform.SetParent(ScrollViewContent.transform, false);

            var button = obj.GetComponent<LongPressButton>();
            button.onClick.AddListener(() => OnClickImage(obj));
            button.onLongPress.AddListener(() => OnLongPress(obj));
        }

        NewButtonArea.SetActive(true);
        SubButtonArea.SetActive(false);

        // In scene-part mode only the camera-roll button follows the selection; otherwise the
        // create button is disabled at position 1 and enabled elsewhere.
        if (scenePartFlag)
        {
            if (currentTypes[TypeDropdown.value] == ImageDm.TYPE_SCENE_PART)
            {
                CameraRollButton.GetComponent<Button>().interactable = true;
            }
            else
            {
                CameraRollButton.GetComponent<Button>().interactable = false;
            }
        }
        else if (TypeDropdown.value == 1)
        {
            CreateButton.GetComponent<Button>().interactable = false;
        }
        else
        {
            CreateButton.GetComponent<Button>().interactable = true;
        }
    }

    void removeImages()
    {
        //GameObjectを全削除
        foreach (Transform child in ScrollViewContent.transform)
        {
            Destroy(child.gameObject);
        }

        destroyTex2dsAndSprites();
    }

    void drawCameraRollImage()
    {
        // The previous preview's sprite and texture are destroyed before a new one replaces them.
        if (CameraRollImage.GetComponent<Image>().sprite != null)
        {
            if (CameraRollImage.GetComponent<Image>().sprite.texture != null)
            {
                Destroy(CameraRollImage.GetComponent<Image>().sprite.texture);
            }

            Destroy(CameraRollImage.GetComponent<Image>().sprite);
        }

        //座標調整が必要かどうか判定
        var type = currentTypes[TypeDropdown.value];
        var area = CameraRollImage.GetComponent<RectTransform>();

        //型紙のサイズを設定
        switch (type)
        {
                // Scenes get a 450x579 frame and items 450x450.
                case ImageDm.TYPE_SCENE:
                area.sizeDelta = new Vector2(450, 579);
                break;
                case ImageDm.TYPE_ITEM:
                area.sizeDelta = new Vector2(450, 450);
                break;
                default:
                int width;
                int height;
                if (tmpImage.width < tmpImage.height)
                {
                    // Other types keep the picture's aspect with the longer side at 450: 579x1158
                    // gives 225x450.
                    width = 450 * tmpImage.width / tmpImage.height;
                    height = 450;
                }
                else
                {
                    width = 450;
                    height = 450 * tmpImage.height / tmpImage.width;
                }
                area.sizeDelta = new Vector2(width, height);
                break;
        }

        //見たまま
        var ratio = tmpImage.width / (float)tmpImage.height;
        //画像サイズ
        var ratio2 = area.sizeDelta.x / area.sizeDelta.y;

        // Scene parts are copied whole; the other types are cut from the centre to the frame's
        // aspect ratio.
        if (type == ImageDm.TYPE_SCENE_PART)
        {
            var colors = tmpImage.GetPixels(0, 0, tmpImage.width, tmpImage.height);
            Texture2D texture = new Texture2D(tmpImage.width, tmpImage.height);
            texture.SetPixels(colors);
            texture.Apply();

            CameraRollImage.GetComponent<Image>().sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        }
        else if (ratio < ratio2)
        //ratio<ratio2
        {
            // Picture narrower than the frame: full width, height width/ratio2, centred
            // vertically; 579x1158 (ratio 0.5) in the 450x450 item frame gives a 579x579 cut
            // starting at y = (int)(579 - 289.5) = 289.
            var width = tmpImage.width;
            var height = (int)(tmpImage.width / ratio2);
            var colors = tmpImage.GetPixels(0, (int)(tmpImage.height / 2f - tmpImage.width / ratio2 / 2f), width, height);
            Texture2D texture = new Texture2D(width, height);
            texture.SetPixels(colors);
            texture.Apply();

            CameraRollImage.GetComponent<Image>().sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        }
        else
        //ratio>=ratio2
        {
            // Picture wider than the frame: full height, width height*ratio2, centred
            // horizontally; 1158x579 in the item frame gives a 579x579 cut starting at x =
            // (int)(579 - 289.5) = 289.
            var width = (int)(tmpImage.height * ratio2);
            var height = tmpImage.height;
            var colors = tmpImage.GetPixels((int)(tmpImage.width / 2f - tmpImage.height * ratio2 / 2f), 0, width, height);
            Texture2D texture = new Texture2D(width, height);
            texture.SetPixels(colors);
            texture.Apply();

            CameraRollImage.GetComponent<Image>().sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        }
    }

    private void OnDestroy()
    {
        // Releases the cell objects and the textures tracked in the base lists.
        removeImages();
    }
}
