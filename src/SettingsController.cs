/*
 * Builds the settings menu as a list of text cells and runs the action for whichever cell is
 * tapped. Each cell stores its position as Index, and OnClickText switches on that index. The
 * actions are editing the creator name, opening the license or info scenes additively, and showing
 * the support menu. Saving a name stores it locally and then starts sendUserName, which POSTs the
 * creator id and name and keeps the id the server returns. The support menu opens a mail draft or
 * a share page filled with device, OS and app version.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UniRx.Async;
using UniRx.Triggers;
using UniRx;
using AlroVia;
using UnityEngine.Networking;

public class SettingsController : MonoBehaviour
{
	public GameObject ScrollViewContent;
	public TextInputDialog UserNameDialog;
	public GameObject TextCellPrefab;
	public GameObject UploadDialog;
	public AlertDialog OkDialog;
	public GameObject MenuDialog;

	const string MAIL_ADRESS = "support@escape-maker.example";
	/// <summary>
	/// The list in Start assigns indexes 0 to 3 in its own order, so these four constants must
	/// match that order.
	/// </summary>
	const int SETTINGS_USER_NAME = 0;
	const int SETTINGS_LICENSE = 1;
	const int SETTINGS_SUPPORT = 2;
	const int SETTINGS_INFO = 3;

	const int SETTINGS_BASE_URL = 99;

	// Use this for initialization
	void Start()
	{
		MenuDialog.SetActive(false);
		UserNameDialog.Close();
		UploadDialog.SetActive(false);
		OkDialog.Close();

		List<string> settings = new List<string> { "ユーザ名設定", "ライセンス", "サポート・お問い合わせ", "脱出ゲームメーカーについて" };
		int i = 0;

		foreach (string setting in settings)
		{
			// テキストの項目生成
			GameObject obj = Instantiate(TextCellPrefab);
			TextCell cell = obj.GetComponent<TextCell>();
			cell.Text.text = setting;
			cell.Index = i;
			obj.transform.SetParent(ScrollViewContent.transform, false);

			// ボタンの処理追加
			Button button = obj.GetComponent<Button>();
			// cell is declared inside the loop, so each listener passes its own cell.
			button.onClick.AddListener(() =>
			{
				OnClickText(cell);
			});

			i++;
		}
	}

	public void OnClickBackButton()
	{
		SceneManager.UnloadSceneAsync("Scenes/Settings");
	}

	private void OnClickText(TextCell cell)
	{
		switch (cell.Index)
		{
			case SETTINGS_USER_NAME:
				this.UserNameDialog.Open();
				this.UserNameDialog.SetText("作成者名を入力してください。\n(公開されるため、本名はお控えください。)");
				this.UserNameDialog.SetMaxSize(GameConst.USER_NAME_MAX_LENGTH);
				this.UserNameDialog.SetInputField(PersistentUtil.GetCreatorName());
				// The name is saved locally before the POST, so it is kept even if the upload
				// fails.
				this.UserNameDialog.SetAfterAction(text =>
				{
					PersistentUtil.SetCreatorName(text);
					// ゲームサーバにアクセスしてログインIDを取得する
					this.StartCoroutine(this.sendUserName());
				});
				break;
			case SETTINGS_LICENSE:
				SceneManager.LoadSceneAsync("Scenes/License", LoadSceneMode.Additive).AsObservable().Subscribe(_ =>
				{
				});
				break;
			case SETTINGS_BASE_URL:
				this.UserNameDialog.Open();
				this.UserNameDialog.SetText("URLを入力してください。");
				this.UserNameDialog.SetInputField(PersistentUtil.GetBaseUrl());
				// Only stores the text as the server base URL; it is not validated.
				this.UserNameDialog.SetAfterAction(text =>
				{
					PersistentUtil.SetBaseUrl(text);
				});
				break;
			case SETTINGS_SUPPORT:
				MenuDialog.SetActive(true);
				break;
			case SETTINGS_INFO:
				SceneManager.LoadSceneAsync("Scenes/Info", LoadSceneMode.Additive).AsObservable().Subscribe(_ =>
				{
				});
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// Posts the creator id and name to the server. Only a 201 reply updates the stored creator id;
	/// any other success status closes the dialog and changes nothing.
	/// </summary>
	private IEnumerator sendUserName()
	{
		UploadDialog.SetActive(true);
		print("sendUserName");
		// The URL is built from the stored base URL, so that URL is expected to end with a slash.
		UnityWebRequest www = new UnityWebRequest(PersistentUtil.GetBaseUrl() + "api/users", "POST");
		www.certificateHandler = new EGMCertificateHandler();
		www.SetRequestHeader("Content-Type", "application/json");

		// Json作成
		UserDto user = new UserDto();
		user.userId = PersistentUtil.GetCreatorId();
		user.userName = PersistentUtil.GetCreatorName();
		// The JSON body carries the current creator id and the name just saved.
		string reqBody = JsonUtility.ToJson(user);
		byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(reqBody);
		www.uploadHandler = new UploadHandlerRaw(bodyRaw);
		www.downloadHandler = new DownloadHandlerBuffer();
		yield return www.SendWebRequest();

		// A network error and an HTTP error status both show the error dialog.
		if (www.isNetworkError || www.isHttpError)
		{
			print(www.error);
			showErrorDialog();
		}
		else
		{
			// Stores the id from the server's reply.
			if (www.responseCode == 201)
			{
				// 201 Created
				UserDto resUser = JsonUtility.FromJson<UserDto>(www.downloadHandler.text);
				PersistentUtil.SetCreatorId(resUser.userId);
			}
			// Reached on every non-error reply, whether or not the status was 201.
			UploadDialog.SetActive(false);
		}
		www.Dispose();
	}

	// Update is called once per frame
	void Update()
	{

	}

	public void OnClickMenuMail()
	{
		string subject = "【脱出ゲームメーカー】問い合わせ";
		string deviceModel = SystemInfo.deviceModel;
		// Leading blank lines give the user room to type above the device block.
		string body = "\n\n---------以下はそのままお送りください--------\n";

		body += "Device   : " + deviceModel + "\n";
		body += "OS       : " + SystemInfo.operatingSystem + "\n";
		body += "Ver      : " + Application.version + "\n";

		// Body and subject are percent-encoded, so the newlines and Japanese text survive in the
		// mailto URL.
		body = System.Uri.EscapeDataString(body);
		subject = System.Uri.EscapeDataString(subject);

		Application.OpenURL("mailto:" + MAIL_ADRESS + "?subject=" + subject + "&body=" + body);

	}

	public void OnClickMenuTwitter()
	{
		string deviceModel = SystemInfo.deviceModel;
		// Puts the device model, OS and app version in parentheses, followed by the app's hashtag.
		string tweetText = "(" + deviceModel + ":" + SystemInfo.operatingSystem + ":" + Application.version + ") #脱出ゲームメーカー";
		Application.OpenURL("https://twitter.com/intent/tweet?text=" + WWW.EscapeURL(tweetText));
	}

	public void OnClickMenuCancel()
	{
		MenuDialog.SetActive(false);
	}

	/// <summary>
	/// Used on upload failure: it shows the OK dialog and hides the upload dialog, so the dialog
	/// does not stay open.
	/// </summary>
	private void showErrorDialog()
	{
		this.OkDialog.SetText("アップロードに失敗しました。時間をおいて再アップロードしてください。");
		this.OkDialog.Open();
		this.UploadDialog.SetActive(false);
	}
}
