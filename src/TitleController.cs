/*
 * Title screen that opens the other screens by loading them additively over itself. Make first
 * imports two sample games when no local game exists, showing a progress dialog, then opens the
 * maker's game list. OnOpenUrl takes a game id from callback data and opens the play scene,
 * passing the id to its controller once loaded.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UniRx;
using Firebase.Auth;

public class TitleController : MonoBehaviour {
  public Text DebugText;
  public Text StagingText;
  public GameObject ProgressDialog;
  public Slider ProgressSlider;
  private int progressCount;

  void Start () {
    ProgressDialog.SetActive(false);
    StagingText.gameObject.SetActive(false);
  }

  void Update () {
    
  }

  void OnOpenUrl(string callbackData) {
    // The id is the text after the first '=', e.g. "id=abc" gives "abc"; text without '=' throws.
    string gameId = callbackData.Split(new char[] { '=' })[1];
    SceneManager.LoadSceneAsync("Scenes/Play/GamePlay", LoadSceneMode.Additive).AsObservable().Subscribe(_ => {
      GamePlayController controller = GameObject.FindObjectOfType<GamePlayController>();
      controller.SetGameId(gameId);
    });
  }

  public void OnClickMakeButton() {
    importSampleGames(() => {
      SceneManager.LoadSceneAsync("Scenes/Make/GameList", LoadSceneMode.Additive).AsObservable().Subscribe(_ => {
      });
    });
  }
  
  public void OnClickPlayButton() {
    SceneManager.LoadSceneAsync("Scenes/Play/GameList", LoadSceneMode.Additive).AsObservable().Subscribe(_ => {
    });
  }
  
  public void OnClickSettingsButton() {
    SceneManager.LoadSceneAsync("Scenes/Settings", LoadSceneMode.Additive).AsObservable().Subscribe(_ => {
    });
  }

  void importSampleGames(Action callback) {
    progressCount = 0;
    var games = GameDm.GetAll();
    if (games.Count == 0) {
      ProgressDialog.SetActive(true);

          // The samples import in sequence: the second starts in the first's completion callback,
          // and each step callback advances the slider.
          StartCoroutine(GameDm.importSampleGame(1, "sample01", () => {
            countAndShowProgress();
          }, () => {
            StartCoroutine(GameDm.importSampleGame(2, "sample02", () => {
              countAndShowProgress();
            }, () => {
              ProgressDialog.SetActive(false);
              callback();
            }));
          }));
    } else {
      callback();
    }
  }

  void countAndShowProgress() {
    progressCount++;
    // Progress is counted out of 12 steps, e.g. 6 calls give 0.5.
    ProgressSlider.value = progressCount / 12f;
  }

}
