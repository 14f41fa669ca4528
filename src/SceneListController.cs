/*
 * Lists a game's scenes as cells and works in two modes. In normal mode, tapping a cell opens
 * SceneEdit for that scene, and a long press opens a menu to set the start or end scene or to
 * delete the scene. In select mode, tapping or creating a scene reports its id through
 * backScreen.BackedProcess and unloads this scene. showScenes in Start reads game and
 * selectModeFlag, so both must be set before Start runs.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UniRx;

public class SceneListController : BaseController, IBackScreen
{
  public GameObject ImageTextCellPrefab;
  public GameObject ScrollViewContent;
  public ConfirmDialog SceneDeleteDialog;
  public AlertDialog ErrorDialog;
  public GameObject MenuDialog;
  public Text EndButtonText;

  private GameDm game;

  // 選択モードでないなら、ゲーム編集に戻る
  private bool selectModeFlag;

  // シーン編集から戻る処理の定義
  private IBackScreen backScreen;

  // 選択モードで戻る処理の定義
  private IBackDoNothing backDoNothing;

  /// <summary>
  /// Set by the long press menu; every menu action works on it.
  /// </summary>
  private SceneDm currentScene;

  // 移動対象のシーン
  private SceneDm selectedScene;

  // Start is called before the first frame update
  private void Start()
  {
    showScenes();
    SceneDeleteDialog.SetAfterAction(OnClickDeleteOk);

    ErrorDialog.Close();
    SceneDeleteDialog.Close();

    if (selectModeFlag)
    {
      ChangeTitle("シーン選択", 0, 128, 255);
    }
  }

  // Update is called once per frame
  private void Update()
  {

  }

  public void SetGame(GameDm game)
  {
    this.game = game;
  }

  public void SetSelectModeFlag(bool flag)
  {
    selectModeFlag = flag;
  }

  public void SetSelectedScene(SceneDm scene)
  {
    selectedScene = scene;
  }

  public void SetBackScreen(IBackScreen backScreen)
  {
    this.backScreen = backScreen;
  }

  public void SetBackDoNothing(IBackDoNothing backDoNothing)
  {
    this.backDoNothing = backDoNothing;
  }

  // シーンシーン編集に移動
  public void OnClickScene(GameObject obj)
  {
    var item = obj.GetComponent<ImageTextCell>();
    var scene = SceneDm.GetScene(item.GetId());

    if (selectModeFlag)
    {
      // selectedScene is the scene the move starts from, so picking it again is refused.
      if (selectedScene != null && selectedScene.GetId() == scene.GetId())
      {
        ErrorDialog.SetText("同じシーンには移動できません。");
        ErrorDialog.Open();
      }
      else
      {
        // The caller's BackedProcess handles the chosen id; this list is already unloading.
        SceneManager.UnloadSceneAsync(this.gameObject.scene);
        backScreen.BackedProcess(scene.GetId());
      }
    }
    else
    {
      var asyncLoad = SceneManager.LoadSceneAsync("Scenes/Make/SceneEdit", LoadSceneMode.Additive);
      asyncLoad.AsObservable().Subscribe((_) =>
      {
        var sceneEditController = GameObject.FindObjectOfType<SceneEditController>();
        sceneEditController.SetGame(game);
        sceneEditController.SetScene(scene);
        sceneEditController.SetBackScreen(this);
      });
    }
  }

  // シーンを作成して、ゲームに登録
  public void OnClickCreateScene()
  {
    // The scene is created and stored at once. In select mode it becomes the chosen target
    // directly.
    var scene = SceneDm.CreateScene(game);
    if (selectModeFlag)
    {
      SceneManager.UnloadSceneAsync(this.gameObject.scene);
      backScreen.BackedProcess(scene.GetId());
    }
    else
    {
      var asyncLoad = SceneManager.LoadSceneAsync("Scenes/Make/SceneEdit", LoadSceneMode.Additive);
      asyncLoad.AsObservable().Subscribe((_) =>
      {
        var sceneEditController = GameObject.FindObjectOfType<SceneEditController>();
        sceneEditController.SetGame(game);
        sceneEditController.SetScene(scene);
        sceneEditController.SetBackScreen(this);
      });
    }
  }

  public void OnLongPress(GameObject go)
  {
    var item = go.GetComponent<ImageTextCell>();
    currentScene = SceneDm.GetScene(item.GetId());
    MenuDialog.SetActive(true);
    // The menu label follows whether this scene is already the end scene.
    if (game.GetEndSceneId() == currentScene.GetId())
    {
      EndButtonText.text = "終了シーンを解除";
    }
    else
    {
      EndButtonText.text = "終了シーンに指定";
    }
  }

  public void OnClickMenuCancel()
  {
    MenuDialog.SetActive(false);
  }

  public void OnClickMenuStartScene()
  {
    // No menu close is needed here, since showScenes hides MenuDialog at its end.
    game.SetStartSceneId(currentScene.GetId());
    game.Save();
    Global.changeFlag = true;
    showScenes();
  }

  public void OnClickMenuEndScene()
  {
    // Toggles the end scene: -1 clears it, otherwise this scene becomes the end scene.
    if (game.GetEndSceneId() == currentScene.GetId())
    {
      game.SetEndSceneId(-1);
    }
    else
    {
      game.SetEndSceneId(currentScene.GetId());
    }

    game.Save();
    Global.changeFlag = true;
    showScenes();
  }

  public void OnClickMenuDelete()
  {
    MenuDialog.SetActive(false);
    SceneDeleteDialog.Open();
    // The confirmation names the scene; OnClickDeleteOk was registered as the dialog's action in
    // Start.
    SceneDeleteDialog.SetText(currentScene.GetName() + "\n削除しますか？");
  }

  public void OnClickDeleteOk()
  {
    // 開始シーンと同じなら削除できない
    if (game.GetStartSceneId() == currentScene.GetId())
    {
      ErrorDialog.SetText("開始シーンになっているため削除できません。");
      ErrorDialog.Open();
    }
    else
    {
      // A deleted end scene leaves the game without one.
      if (game.GetEndSceneId() == currentScene.GetId())
      {
        game.SetEndSceneId(-1);
        game.Save();
      }
      // The cell list is rebuilt so the deleted scene disappears.
      currentScene.Delete();
      currentScene = null;
      showScenes();
    }
  }

  public void OnClickBackButton()
  {
    SceneManager.UnloadSceneAsync(this.gameObject.scene);
    if (backDoNothing != null) backDoNothing.BackDoNothing();
    // In select mode no id is reported, so the caller's pending state is left as it was.
    if(!selectModeFlag) backScreen.BackedProcess(-1);
  }

  /// <summary>
  /// Called when SceneEdit returns; the id is ignored and the list is rebuilt to show any changes.
  /// </summary>
  public void BackedProcess(int id)
  {
    showScenes();
  }

  private void showScenes()
  {
    // Old cells and the textures from the previous pass are freed before rebuilding.
    foreach (Transform child in ScrollViewContent.transform)
    {
      Destroy(child.gameObject);
    }
    destroyTex2dsAndSprites();

    var scenes = SceneDm.GetScenesInGame(game.GetId());
    foreach (SceneDm scene in scenes)
    {
      GameObject item = Instantiate(ImageTextCellPrefab);
      var cell = item.GetComponent<ImageTextCell>();
      if (scene.GetId() == game.GetStartSceneId())
      {
        cell.StartMark.SetActive(true);
      }
      if (scene.GetId() == game.GetEndSceneId())
      {
        cell.EndMark.SetActive(true);
      }
      cell.SetParams(scene.GetId(), scene.GetName(), null);

      // A background id of -1 means none, and the cell keeps no image.
      if (scene.GetBackgroundImageId() != -1)
      {
        var img = ImageDm.GetImage(scene.GetBackgroundImageId());
        var tex = ImageUtil.ReadFile(img.GetPath());
        tex2ds.Add(tex); // あとで削除するためにリストに保持
        cell.SetImage(tex);
      }
      item.transform.SetParent(ScrollViewContent.transform, false);
      LongPressButton longPressButton = item.GetComponent<LongPressButton>();
      longPressButton.onClick.AddListener(() =>
      {
        OnClickScene(item);
      });

      // Long press menus exist only outside select mode.
      if (!selectModeFlag)
      {
        longPressButton.onLongPress.AddListener(() =>
        {
          OnLongPress(item);
        });
      }

    }
    MenuDialog.SetActive(false);
  }

  /// <summary>
  /// Frees the textures kept in tex2ds by the last showScenes pass.
  /// </summary>
  private void OnDestroy()
  {
    destroyTex2dsAndSprites();
  }
}
