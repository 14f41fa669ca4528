/*
 * Lists all games, creates new games from a typed name, and opens the menu scene for a chosen
 * game. It registers itself as that scene's back screen, so returning closes the create dialog and
 * refreshes the list. Start calls BackedProcess(-1) to do this initial close and draw.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UniRx;

public class MakeGameListController : BaseController, IBackScreen
{
    public TextInputDialog GameCreateDialog;
    public ConfirmDialog DeleteDialog;

    public GameObject ScrollViewContent;
    public GameObject GameCellPrefab;

    private GameDm currentGame;

    void Start()
    {
        DeleteDialog.SetAfterAction(OnClickGameDeleteOk);
        DeleteDialog.Close();

        this.BackedProcess(-1);

        GameCreateDialog.SetMaxSize(GameDm.MAX_GAME_NAME_SIZE);

        GameCreateDialog.SetAfterAction((text) =>
        {
            // An empty name creates nothing. A non-empty name creates the game and opens its menu
            // immediately.
            if (text != "")
            {
                GameDm game = GameDm.CreateGame(text);
                this.moveToMenu(game);
            }
        });
    }

    void Update()
    {

    }

    public void OnClickTitle()
    {
        // Unloads this list scene by its path.
        SceneManager.UnloadSceneAsync("Scenes/Make/GameList");

    }

    public void OnClickCreateScene()
    {
        GameCreateDialog.SetText("ゲーム名を入力してください。");
        GameCreateDialog.Open();
    }

    public void OnClickGame(GameObject gm)
    {
        this.moveToMenu(gm.GetComponent<GameCell>().GetGame());
    }

    public void OnLongPressGame(GameObject gm)
    {
        this.currentGame = gm.GetComponent<GameCell>().GetGame();
        DeleteDialog.Open();
        DeleteDialog.SetText(this.currentGame.GetName() + "\n削除しますか？");
    }

    public void OnClickGameDeleteOk()
    {
        // Games with id 2 or lower are never deleted, and confirming for them only redraws the
        // list.
        if (this.currentGame.GetId() > 2)
        {
            this.currentGame.Delete();
            this.currentGame = null;
        }
        this.showGames();
    }

    public void BackedProcess(int id)
    {
        GameCreateDialog.Close();
        this.showGames();
    }

    private void moveToMenu(GameDm game)
    {
        SceneManager.LoadSceneAsync("Scenes/Make/Menu", LoadSceneMode.Additive).AsObservable().Subscribe(_ =>
        {
            var menuController = GameObject.FindObjectOfType<MenuController>();
            menuController.SetGame(game);
            menuController.SetBackScreen(this);
        });
    }

    /// <summary>
    /// The cells show no textures, so unlike the other lists this does not release any before
    /// rebuilding.
    /// </summary>
    private void showGames()
    {
        foreach (Transform n in ScrollViewContent.transform)
        {
            GameObject.Destroy(n.gameObject);
        }

        List<GameDm> games = GameDm.GetAll();

        foreach (GameDm gm in games)
        {
            GameObject obj = GameObject.Instantiate(GameCellPrefab);
            GameCell cell = obj.GetComponent<GameCell>();
            cell.SetGame(gm);
            obj.transform.SetParent(ScrollViewContent.transform, false);
            LongPressButton btn = obj.GetComponent<LongPressButton>();
            btn.onClick.AddListener(() => {
                this.OnClickGame(obj);
            });
            btn.onLongPress.AddListener(() => {
                this.OnLongPressGame(obj);
            });
        }
    }
}
