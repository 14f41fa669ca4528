/*
 * Shows the list of published games fetched from the server, and opens a menu for the game that is
 * tapped. Start creates a FirebaseUtil, and its callback starts the GetGameList coroutine. That
 * coroutine GETs api/games, parses the JSON into a GameListDto, and fills the scroll view with one
 * cell per game. Tapping a cell stores its header in currentGameHeader, which the Play and Tweet
 * buttons then read. Play loads the play scene additively and registers this controller as its
 * back screen. BackedProcess then clears the list and fetches it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UniRx.Async;
using UniRx.Triggers;
using UniRx;
using AlroVia;
using Firebase.Storage;

public class PlayGameListController : BaseController, IBackScreen
{
	public GameObject ScrollViewContent;
	public GameObject GameCellPrefab;
	public Text DebugText;
	public GameObject Indicator;
	public GameObject MenuDialog;

	private GameListDto gameList = null;
	private FirebaseUtil firebase = null;
	private GameHeaderDto currentGameHeader = null;

	void Start()
	{
		MenuDialog.SetActive(false);
		Indicator.SetActive(true);

		// The fetch starts only once FirebaseUtil has called back, because showGames passes that
		// instance to every cell.
		firebase = new FirebaseUtil((FirebaseUtil fv) =>
		{
			this.StartCoroutine(this.GetGameList());
		});
	}

	private IEnumerator GetGameList()
	{
		UnityWebRequest www = UnityWebRequest.Get(PersistentUtil.GetBaseUrl() + "api/games");
		// The same EGMCertificateHandler is set on every server request in this code.
		www.certificateHandler = new EGMCertificateHandler();
		yield return www.SendWebRequest();

		// A network error and an HTTP error status both show the error instead of a list.
		if (www.isNetworkError || www.isHttpError)
		{
			// On error the indicator stays visible and the error text is shown in DebugText.
			Debug.Log(www.error);
			DebugText.gameObject.SetActive(true);
			DebugText.text = www.error;
		}
		else
		{
			Indicator.SetActive(false);

			// Show results as text
			string responseText = www.downloadHandler.text;
			print(responseText);

			// JsonUtility needs the response fields to match GameListDto's field names.
			gameList = JsonUtility.FromJson<GameListDto>(responseText);

			showGames(firebase);
		}
		// Runs after both branches, so the request is disposed whether it failed or not.
		www.Dispose();

	}

	public void OnClickBackButton()
	{
		SceneManager.UnloadSceneAsync("Scenes/Play/GameList");
	}

	public void OnClickGame(GameObject cell)
	{
		GameCell gCell = cell.GetComponent<GameCell>();
		currentGameHeader = gCell.GetGameHeader();
		MenuDialog.SetActive(true);
	}

	public void OnClickPlayButton()
	{
		MenuDialog.SetActive(false);
		// FindObjectOfType runs only after the additive load completes, when the play scene's
		// controller exists.
		SceneManager.LoadSceneAsync("Scenes/Play/GamePlay", LoadSceneMode.Additive).AsObservable().Subscribe(_ =>
		{
			GamePlayController controller = UnityEngine.Object.FindObjectOfType<GamePlayController>();
			controller.SetGameId(currentGameHeader.gameId);
			controller.SetBackScreen(this);
		});
	}

	public void OnClickTweetButton()
	{
		MenuDialog.SetActive(false);
		// Only the text before the first "<sbsep>" separator is used as the game's name.
		string playGameName = currentGameHeader.gameName.Split(new string[] { "<sbsep>" }, StringSplitOptions.None)[0];
		// The game id is escaped as it goes into the share link, and then the whole text is
		// escaped again for the share URL.
		string tweetText = playGameName + " " + PersistentUtil.GetBaseUrl() + "game/" + WWW.EscapeURL(currentGameHeader.gameId) + " #脱出ゲームメーカー";
		Application.OpenURL("https://twitter.com/intent/tweet?text=" + WWW.EscapeURL(tweetText));
	}

	public void OnClickCancelButton()
	{
		MenuDialog.SetActive(false);
	}

	/// <summary>
	/// Called with an id by the play screen when it returns; the id is not read here.
	/// </summary>
	public void BackedProcess(int id)
	{
		foreach (Transform child in ScrollViewContent.transform)
		{
			Destroy(child.gameObject);
		}

		Indicator.SetActive(true);
		this.StartCoroutine(this.GetGameList());
	}
	private void showGames(FirebaseUtil fv)
	{
		// とりあえずScrollViewの中身をクリア
		foreach (Transform child in ScrollViewContent.transform)
		{
			Destroy(child.gameObject);
		}

		// Dtoの件数だけ、段数を追加していく
		foreach (GameHeaderDto gameHeader in gameList.games)
		{
			// ゲームヘッダの項目生成
			GameObject cell = Instantiate(GameCellPrefab);
			GameCell gCell = cell.GetComponent<GameCell>();
			gCell.SetGameHeader(fv, gameHeader);
			// Passing false keeps the prefab's local layout instead of its world position under
			// the scroll view.
			cell.transform.SetParent(ScrollViewContent.transform, false);

			// OnClickイベントの追加
			LongPressButton btn = cell.GetComponent<LongPressButton>();
			// cell is declared inside the loop, so each listener captures its own cell.
			btn.onClick.AddListener(() =>
			{
				OnClickGame(cell);
			});
		}
	}
}
