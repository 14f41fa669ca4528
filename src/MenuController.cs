/*
 * Runs the editor menu for one game: it opens the editing and test-play screens on top of itself,
 * resets, renames and exports the game, and publishes it to a server. SetGame must be called
 * before Unity runs Start, because Start and every handler read the game field. Uploading is a
 * chain of callbacks: register the creator if needed, create the game header, upload the game JSON
 * and each image through FirebaseUtil, fetch the thumbnail URL, post the header again, then send
 * the finish request. The header field carries the header through that chain, and uploadCount
 * counts finished images. A failing step shows the error dialog and the chain goes no further.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UniRx;
using UnityEngine.Networking;
using System.Text;
using Firebase.Storage;
using System.IO;

/// <summary>
/// Implements IBackScreen so that the scene, item and flag lists opened from here can report back
/// through BackedProcess when they close.
/// </summary>
public class MenuController : MonoBehaviour, IBackScreen
{
    public Text TitleText;
    public TextInputDialog InputDialog;
    /// <summary>
    /// Which of these buttons is visible depends on the game id and is decided once in Start.
    /// </summary>
    public Button ResetButton, UploadButton, PublishedButton;
    public ConfirmDialog ResetConfirmDialog;
    public AlertDialog OkDialog;
    public GameObject UploadDialog;
    public Text UploadDialogText, UploadProgress;
    public Text PublicText;
    public Button ShareButton;

    /// <summary>
    /// Set by SetGame before Start. After a reset it is replaced by the game reloaded from storage.
    /// </summary>
    private GameDm game;
    /// <summary>
    /// The screen that opened this menu. OnClickBack tells it that the menu closed, passing -1.
    /// </summary>
    private IBackScreen backScreen;

    /// <summary>
    /// Counts images whose upload reported success in the current upload. It is set to 0 just
    /// before the image uploads start and compared with the image count.
    /// </summary>
    private int uploadCount;
    /// <summary>
    /// Built in createGameHeader, given the server id on a 201 reply and the thumbnail URL in
    /// getThumbnailUrl, then posted again by saveGameHeader. changePublished and sendFinish use
    /// their own local headers, which hide this field.
    /// </summary>
    private GameHeaderDto header;

    /// <summary>
    /// Counts progress callbacks during a reset. Each one adds a sixth to the percentage shown.
    /// </summary>
    private int progressCount;

    // Use this for initialization
    void Start()
    {
        // Cleared on entry so that BackedProcess only reacts to edits made in screens opened from
        // this menu.
        Global.changeFlag = false;

        showGameStatus();

        InputDialog.Close();
        UploadDialog.SetActive(false);
        // Games with an id above 2 can be uploaded, published and shared but not reset. Ids of 2
        // or less only show Reset. For example, id 1 hides Upload, Published and Share.
        if (game.GetId() > 2)
        {
            ResetButton.gameObject.SetActive(false);
        }
        else
        {
            UploadButton.gameObject.SetActive(false);
            PublishedButton.gameObject.SetActive(false);
            ShareButton.gameObject.SetActive(false);
        }
    }

    void Awake()
    {
    }

    // Update is called once per frame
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

    public void OnClickBack()
    {
        // The menu scene is unloaded first, and then the opener is told to resume.
        SceneManager.UnloadSceneAsync("Scenes/Make/Menu");
        this.backScreen.BackedProcess(-1);
    }

    public void OnClickScene()
    {
        // The list scene is loaded on top of the menu. Once loading completes, its controller is
        // found and given the game and this menu as back screen, so that closing the list runs
        // BackedProcess.
        SceneManager.LoadSceneAsync("Scenes/Make/SceneList", LoadSceneMode.Additive)
            .AsObservable().Subscribe(_ =>
            {
                var listController = FindObjectOfType<SceneListController>();
                listController.SetGame(this.game);
                listController.SetBackScreen(this);
            });
    }

    public void OnClickItem()
    {
        SceneManager.LoadSceneAsync("Scenes/Make/ItemList", LoadSceneMode.Additive)
            .AsObservable().Subscribe(_ =>
            {
                var listController = FindObjectOfType<ItemListController>();
                listController.SetGame(this.game);
                listController.SetBackScreen(this);
            });
    }

    public void OnClickFlag()
    {
        SceneManager.LoadSceneAsync("Scenes/Make/FlagList", LoadSceneMode.Additive)
            .AsObservable().Subscribe(_ =>
            {
                var listController = FindObjectOfType<FlagListController>();
                listController.SetGame(this.game);
                listController.SetBackScreen(this);
            });
    }

    public void OnClickImage()
    {
        // The image list gets no back screen, so returning from it does not run BackedProcess or
        // touch the clear flag.
        SceneManager.LoadSceneAsync("Scenes/Make/ImageList", LoadSceneMode.Additive)
            .AsObservable().Subscribe(_ =>
            {
                var listController = FindObjectOfType<ImageListController>();
                listController.SetGame(this.game);
            });
    }

    public void OnClickTestPlay()
    {
        // Test play also gets no back screen. It only receives the game to play.
        SceneManager.LoadSceneAsync("Scenes/Play/GamePlay", LoadSceneMode.Additive)
                .AsObservable().Subscribe(_ =>
                {
                    var playController = FindObjectOfType<GamePlayController>();
                    playController.SetGame(this.game);
                });
    }

    public void OnClickPublished()
    {
        // The public id stays empty until createGameHeader stores the id from a 201 reply, so a
        // game that was never uploaded cannot be published.
        if (game.GetPublicId() == String.Empty)
        {
            OkDialog.SetText("はじめにゲームを公開してください。");
            OkDialog.Open();
        }
        else
        {
            ResetConfirmDialog.SetText("公開状態を変更しますか？");
            ResetConfirmDialog.Open();
            ResetConfirmDialog.SetAfterAction(delegate ()
            {
                UploadDialog.SetActive(true);
                UploadDialogText.text = "アップロードしています…";
                // Sends the opposite of the current flag. The local flag changes only after the
                // server accepts it.
                StartCoroutine(changePublished(!game.GetPublicFlag()));
            });
        }
    }

    private IEnumerator changePublished(bool flag)
    {
        // Sends a PUT whose body carries the public id and the wanted state as a number. For
        // example, flag true gives published = 1 and false gives 0.
        UnityWebRequest www = new UnityWebRequest(PersistentUtil.GetBaseUrl() + "api/published", "PUT");
        www.certificateHandler = new EGMCertificateHandler();
        www.SetRequestHeader("Content-Type", "application/json");
        // This local header hides the field, so toggling leaves the upload header alone.
        GameHeaderDto header = new GameHeaderDto();
        header.gameId = game.GetPublicId();
        header.published = flag ? 1 : 0;
        string json = JsonUtility.ToJson(header);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        www.uploadHandler = new UploadHandlerRaw(bodyRaw);
        www.downloadHandler = new DownloadHandlerBuffer();

        yield return www.SendWebRequest();

        if (www.isNetworkError || www.isHttpError)
        {
            // On failure the local flag and the saved game stay unchanged. showErrorDialog hides
            // the progress dialog.
            print(www.error);
            showErrorDialog();
        }
        else
        {
            // The local flag and saved game are updated only when the server accepted the change.
            UploadDialog.SetActive(false);
            game.SetPublicFlag(flag);
            game.Save();
            showGameStatus();
        }
        www.Dispose();
    }

    public void OnClickUpload()
    {
        // Upload needs the clear flag. BackedProcess clears it after any edit, so every change
        // needs another cleared test play before uploading.
        if (game.GetClearFlag())
        {
            // With no creator name, the user is asked for one, which is stored and registered.
            // With a name but no id, the name is registered. With both, the header step starts
            // directly.
            if (PersistentUtil.GetCreatorName() == String.Empty)
            {
                InputDialog.SetText("作成者名を入力してください。\n(公開されるため、本名はお控えください。)");
                InputDialog.SetMaxSize(GameConst.USER_NAME_MAX_LENGTH);
                InputDialog.SetAfterAction(delegate (string text)
                {
                    UploadDialog.SetActive(true);
                    UploadDialogText.text = "アップロードしています…";

                    PersistentUtil.SetCreatorName(text);
                    UploadProgress.text = "0%";
                    StartCoroutine(sendUserName(text));
                });
                InputDialog.Open();
            }
            else
            {
                UploadDialog.SetActive(true);
                UploadDialogText.text = "アップロードしています…";
                if (PersistentUtil.GetCreatorId() == String.Empty)
                {
                    // A name stored earlier without an id gets registered again here before the
                    // header is created.
                    StartCoroutine(sendUserName(PersistentUtil.GetCreatorName()));
                }
                else
                {
                    StartCoroutine(createGameHeader(PersistentUtil.GetCreatorId()));
                }
            }
        }
        else
        {
            OkDialog.SetText("テストプレイをクリアしてください。");
            OkDialog.Open();
        }
    }

    /// <summary>
    /// デバッグ用 クリアしていなくてもアップロードできるようにする
    /// </summary>
    public void OnClickForceUpload()
    {
        if (PersistentUtil.GetCreatorName() == String.Empty)
        {
            InputDialog.SetText("作成者名を入力してください。\n(公開されるため、本名はお控えください。)");
            InputDialog.SetMaxSize(GameConst.USER_NAME_MAX_LENGTH);
            InputDialog.SetAfterAction(delegate (string text)
            {
                UploadDialog.SetActive(true);
                UploadDialogText.text = "アップロードしています…";

                PersistentUtil.SetCreatorName(text);
                UploadProgress.text = "0%";
                StartCoroutine(sendUserName(text));
            });
            InputDialog.Open();
        }
        else
        {
            UploadDialog.SetActive(true);
            UploadDialogText.text = "アップロードしています…";
            if (PersistentUtil.GetCreatorId() == String.Empty)
            {
                StartCoroutine(sendUserName(PersistentUtil.GetCreatorName()));
            }
            else
            {
                StartCoroutine(createGameHeader(PersistentUtil.GetCreatorId()));
            }
        }
    }

    /// <summary>
    /// Posts the stored creator id, which is empty on a first registration, together with the name.
    /// The upload then continues to createGameHeader.
    /// </summary>
    private IEnumerator sendUserName(string userName)
    {
        print("sendUserName");
        UnityWebRequest www = new UnityWebRequest(PersistentUtil.GetBaseUrl() + "api/users", "POST");
        www.certificateHandler = new EGMCertificateHandler();
        www.SetRequestHeader("Content-Type", "application/json");
        UserDto user = new UserDto();
        user.userId = PersistentUtil.GetCreatorId();
        user.userName = userName;
        string json = JsonUtility.ToJson(user);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        www.uploadHandler = new UploadHandlerRaw(bodyRaw);
        www.downloadHandler = new DownloadHandlerBuffer();

        yield return www.SendWebRequest();

        // Transport failures and HTTP error statuses stop the upload here.
        if (www.isNetworkError || www.isHttpError)
        {
            print(www.error);
            showErrorDialog();
        }
        else
        {
            // 201 means the server created the user, so its id is stored. On any other success
            // status the stored creator id is kept as it was.
            if (www.responseCode == 201)
            {
                UserDto serverUser = JsonUtility.FromJson<UserDto>(www.downloadHandler.text);
                PersistentUtil.SetCreatorId(serverUser.userId);
            }
            StartCoroutine(createGameHeader(PersistentUtil.GetCreatorId()));
        }
        www.Dispose();
    }

    /// <summary>
    /// Creates or updates the game's header on the server. On a first upload the game id in the
    /// body is empty.
    /// </summary>
    private IEnumerator createGameHeader(string userId)
    {
        UnityWebRequest www = new UnityWebRequest(PersistentUtil.GetBaseUrl() + "api/games", "POST");
        www.certificateHandler = new EGMCertificateHandler();
        www.SetRequestHeader("Content-Type", "application/json");
        header = new GameHeaderDto();
        header.userId = PersistentUtil.GetCreatorId();
        header.gameId = game.GetPublicId();
        // The game name and the creator name are joined with the "<sbsep>" marker. For example,
        // "Room" by "maker" gives "Room<sbsep>maker".
        header.gameName = game.GetName() + "<sbsep>" + PersistentUtil.GetCreatorName();
        // The start scene's background image path becomes the header image. getThumbnailUrl later
        // takes the file name from it.
        var scene = SceneDm.GetScene(game.GetStartSceneId());
        var img = ImageDm.GetImage(scene.GetBackgroundImageId());
        header.image = img.GetPath();
        string json = JsonUtility.ToJson(header);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        www.uploadHandler = new UploadHandlerRaw(bodyRaw);
        www.downloadHandler = new DownloadHandlerBuffer();

        yield return www.SendWebRequest();

        if (www.isNetworkError || www.isHttpError)
        {
            print(www.error);
            showErrorDialog();
        }
        else
        {
            // On 201 the id assigned by the server is saved in the game and in the header, so
            // later steps and later uploads use it. Other success codes keep the existing public
            // id.
            if (www.responseCode == 201)
            {
                GameHeaderDto serverHeader = JsonUtility.FromJson<GameHeaderDto>(www.downloadHandler.text);
                game.SetPublicId(serverHeader.gameId);
                game.Save();
                header.gameId = serverHeader.gameId;
            }
            uploadGame();
        }
        www.Dispose();


    }

    private void uploadGame()
    {
        // One DTO supplies both the uploaded game JSON and the list of image paths.
        var data = game.CreateDto();

        var firebaseUtil = new FirebaseUtil(delegate (FirebaseUtil fv)
        {
            fv.UploadGame(game.GetPublicId(), JsonUtility.ToJson(data), delegate (bool result)
            {
                if (result)
                {
                    uploadCount = 0;
                    var images = data.GetImages();
                    // All image uploads start at once and their callbacks may arrive in any order.
                    // With an empty image list no upload runs, so getThumbnailUrl is not reached.
                    for (int i = 0; i < images.Count; i++)
                    {
                        uploadImage(fv, game.GetPublicId(), images, i);
                    } 
                }
                else
                {
                    showErrorDialog();
                }
            });
        });
    }

    private void uploadImage(FirebaseUtil fv, string gameId, List<string> images, int index)
    {
        byte[] bytes = ImageUtil.ReadBytes(images[index]);
        // The second '/'-separated segment is the stored file name. For example, "dir/name.png"
        // gives "name.png". A path without '/' would throw here.
        string[] words = images[index].Split('/');
        string imgName = words[1];
        fv.UploadImage(gameId, imgName, bytes, delegate (bool result)
        {
            if (result)
            {
                uploadCount++;
                // The percentage is cut at the decimal point. For example, 2 of 3 images gives
                // 66.66… and shows "66%".
                UploadProgress.text = ((float)uploadCount / images.Count * 100d).ToString().Split('.')[0] + "%";
                finishUploadImage(fv, gameId, images);
            }
            else
            {
                showErrorDialog();
            }
        });
    }

    private void finishUploadImage(FirebaseUtil fv, string gameId, List<string> images)
    {
        // Only the callback that brings the count up to the total continues. After a failed image
        // the count never reaches the total, so the chain stops.
        if (uploadCount == images.Count)
        {
            getThumbnailUrl(fv);
        }
    }

    private void getThumbnailUrl(FirebaseUtil fv)
    {
        // The file name is taken from the header image path the same way uploadImage names files,
        // so it matches an image stored under the public id.
        var words = header.image.Split('/');
        var imgName = words[1];
        fv.DownloadImageUrl(game.GetPublicId(), imgName, delegate (string url)
        {
            header.thumbnailUrl = url;
            StartCoroutine(saveGameHeader());
        });
    }

    /// <summary>
    /// Posts the same header to the same endpoint as createGameHeader, now including the thumbnail
    /// URL.
    /// </summary>
    private IEnumerator saveGameHeader()
    {
        UnityWebRequest www = new UnityWebRequest(PersistentUtil.GetBaseUrl() + "api/games", "POST");
        www.certificateHandler = new EGMCertificateHandler();
        www.SetRequestHeader("Content-Type", "application/json");
        string json = JsonUtility.ToJson(header);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        www.uploadHandler = new UploadHandlerRaw(bodyRaw);
        www.downloadHandler = new DownloadHandlerBuffer();

        yield return www.SendWebRequest();

        if (www.isNetworkError || www.isHttpError)
        {
            print(www.error);
            showErrorDialog();
        }
        else
        {
            StartCoroutine(sendFinish(header.gameId));
        }
        www.Dispose();
    }

    /// <summary>
    /// Shared failure path for every upload and publish step. It shows the message and hides the
    /// progress dialog.
    /// </summary>
    private void showErrorDialog()
    {
        OkDialog.SetText("アップロードに失敗しました。時間をおいて再アップロードしてください。");
        OkDialog.Open();
        UploadDialog.SetActive(false);
    }

    /// <summary>
    /// The PUT body is built from the game's public id. On success the game is marked public
    /// locally, so a completed upload always leaves it published.
    /// </summary>
    private IEnumerator sendFinish(string gameId)
    {
        UnityWebRequest www = new UnityWebRequest(PersistentUtil.GetBaseUrl() + "api/finish", "PUT");
        www.certificateHandler = new EGMCertificateHandler();
        www.SetRequestHeader("Content-Type", "application/json");
        GameHeaderDto header = new GameHeaderDto();
        header.gameId = game.GetPublicId();
        string json = JsonUtility.ToJson(header);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        www.uploadHandler = new UploadHandlerRaw(bodyRaw);
        www.downloadHandler = new DownloadHandlerBuffer();

        yield return www.SendWebRequest();

        if (www.isNetworkError || www.isHttpError)
        {
            print(www.error);
            showErrorDialog();
        }
        else
        {
            UploadDialog.SetActive(false);
            game.SetPublicFlag(true);
            game.Save();
            showGameStatus();
        }
        www.Dispose();
    }

    public void OnClickReset()
    {
        ResetConfirmDialog.SetText("サンプルゲームをリセットしますか？");
        ResetConfirmDialog.Open();
        ResetConfirmDialog.SetAfterAction(delegate ()
        {
            UploadDialog.SetActive(true);
            UploadDialogText.text = "データをリセットしています…";

            // Deletes the game's data and its image directory, named by the game id. It then
            // reimports from "sample0" plus the id, so id 2 reads "sample02".
            game.DeleteHierarchy();
            ImageUtil.DeleteDir(game.GetId().ToString());

            progressCount = 0;
            StartCoroutine(GameDm.importSampleGame(game.GetId(), "sample0" + game.GetId().ToString(), delegate ()
            {
                progressCount++;
                // Each progress callback counts as one sixth. For example, the third gives 50%,
                // and the sixth gives 100%.
                var progress = (int)(progressCount / 6.0f * 100.0f);
                UploadProgress.text = progress.ToString() + "%";
            }, delegate ()
            {
                UploadDialog.SetActive(false);
                OkDialog.SetText("リセットしました。");
                OkDialog.Open();
                // Reloaded so that the field points at the reimported game and not at the deleted
                // data.
                game = GameDm.GetGame(game.GetId());
                showGameStatus();
            }));
        });
    }

    public void OnClickEditGameName()
    {
        InputDialog.SetText("ゲーム名を入力してください。");
        InputDialog.SetMaxSize(GameDm.MAX_GAME_NAME_SIZE);
        InputDialog.SetAfterAction(delegate (string text)
        {
            // An empty name is ignored and the old name kept.
            if (text != String.Empty)
            {
                game.SetName(text);
                game.Save();
                showGameStatus();
            }
        });
        InputDialog.Open();
        // Filled in after Open so the dialog starts with the current name.
        InputDialog.SetInputField(game.GetName());
    }

    public void OnClickExportJson()
    {
        // The file name is the game name, with each character that a file name cannot hold (such as
        // '/') made '_', so the file stays in persistentDataPath. The same name overwrites an
        // earlier export.
        string fileName = string.Join("_", game.GetName().Split(Path.GetInvalidFileNameChars()));
        FileInfo outFile = new FileInfo(Application.persistentDataPath + "/" + fileName + ".json");
        MonoBehaviour.print($"{Application.persistentDataPath}/{fileName}.json");

        // The file is opened only once the DTO is made, so a game that cannot be exported (a scene
        // without a background) leaves an earlier export as it was.
        var data = game.CreateDto();
        StreamWriter sw = outFile.CreateText();
        var json = JsonUtility.ToJson(data);
        // Textures held by the DTO are released once the JSON has been made from it.
        data.DestroyTex();
        sw.WriteLine(json);

        sw.Flush();
        sw.Close();
    }

    public void OnClickShareButton()
    {
        if (game.GetPublicId() == string.Empty)
        {
            OkDialog.SetText("ゲームをアップロードしてください。");
            OkDialog.Open();
        }
        else if (!game.GetPublicFlag())
        {
            OkDialog.SetText("ゲームを公開してください。");
            OkDialog.Open();
        }
        else
        {
            // The id is escaped into the game URL, and then the whole message is escaped again as
            // the tweet text.
            var GameURL = PersistentUtil.GetBaseUrl() + "game/" + WWW.EscapeURL(game.GetPublicId());
            var TwitterMessage = game.GetName() + " " + GameURL + " #脱出ゲームメーカー";
            Application.OpenURL("https://twitter.com/intent/tweet?text=" + WWW.EscapeURL(TwitterMessage));
        }
    }

    /// <summary>
    /// Called when a list screen opened from this menu closes. The id is not used. Any edit made
    /// there clears the clear flag, so upload again needs a cleared test play.
    /// </summary>
    public void BackedProcess(int id)
    {
        if (Global.changeFlag)
        {
            game.SetClearFlag(false);
            game.Save();
        }
        Global.changeFlag = false;
    }

    /// <summary>
    /// Refreshes the title and the public or non-public label after any change to name or state.
    /// </summary>
    public void showGameStatus()
    {
        TitleText.text = game.GetName();
        PublicText.text = game.GetPublicFlag() ? "公開" : "未公開";
    }
}
