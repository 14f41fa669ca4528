/*
 * Scene records in the scenes table, read and written through BaseDm's sqlDB. Static methods go
 * through a lazily created shared instance, whose own fields are never used. Each query sits
 * between initRead and finishRead, or between initWrite and finishWrite. CreateSceneDtos combines
 * each scene row with its events, move targets and part images into SceneDto objects. CreateScene
 * inserts a row plus its start event, and Delete removes the row and then the related events,
 * processes and part images.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SceneDm: BaseDm {

	private int id;
	private int gameId;
	private string name;
	private int backgroundImageId;
	/// <summary>
	/// A placeholder instance that exists only so the static helpers have an object to call the
	/// query methods on.
	/// </summary>
	private static SceneDm shared;
	private Sprite backgroundImage;

	public SceneDm(int id = -1, int gameId = -1, string name = "", int backgroundImageId = -1){
		this.id = id;
		this.gameId = gameId;
		this.name = name;
		this.backgroundImageId = backgroundImageId;
	}

	//idを取得する
	public int GetId(){
		return this.id;
	}

	//ゲームIDを取得する
	public int GetGameId(){
		return this.gameId;
	}

	//シーン名を取得する
	public string GetName(){
		return this.name;
	}

	//背景の画像IDを取得する
	public int GetBackgroundImageId(){
		return this.backgroundImageId;
	}

	//背景の画像IDをセットする
	public void SetBackgroundImageId(int value){
		this.backgroundImageId = value;
	}

	//共有オブジェクトを取得する
	public static SceneDm GetShared(){
		if(shared == null){
			shared = new SceneDm(-1,-1,string.Empty,-1);
		}
		return shared;
	}

	//シーンDTO一式を作成する
	public static SceneDto[] CreateSceneDtos(int gameId){
		List<SceneDm> scenes = SceneDm.GetScenesInGame(gameId);
		SceneDto[] ret = new SceneDto[scenes.Count];
		int i = 0;
		foreach(SceneDm scene in scenes){
			// A background image id that resolves to no image throws an Exception with the scene
			// name, which stops the whole conversion.
			ImageDm bg = ImageDm.GetImage(scene.GetBackgroundImageId());
			if(bg == null){
				throw new Exception(scene.GetName() + "の背景画像が設定されていません。");
			}
			SceneDto dto = new SceneDto(
				scene.GetId(),
				scene.GetName(),
				bg.GetPath(),
				EventDm.CreateStartEventDto(scene.GetId()),
				EventDm.CreateClickEventDtos(scene.GetId()),
				EventDm.GetMoveSceneId(scene.GetId(),EventType.MOVE_LEFT),
				EventDm.GetMoveSceneId(scene.GetId(),EventType.MOVE_RIGHT),
				EventDm.GetMoveSceneId(scene.GetId(),EventType.MOVE_DOWN),
				SceneImageDm.CreateImageDtos(scene.GetId())
			);
			ret[i] = dto;
			i++;
		}

		return ret;
	}

	//シーンを作成する
	public static SceneDm CreateScene(GameDm game){
		// The counter goes up before the name is built. A counter of 2 becomes 3, so the new scene
		// is named "scene3".
		game.IncrementSceneCounter();
		string sceneName = "scene" + game.GetSceneCounter().ToString();
		SceneDm scene = new SceneDm(-1,game.GetId(),sceneName);
		// Save with id -1 inserts the row and fills in the new id. The start event below needs
		// that id.
		scene.Save();

		//スタートイベントを登録
		int sceneId = scene.GetId();
		// Every new scene gets one START event with a zero rect. Global.changeFlag then marks that
		// something changed.
		EventDm startEvent = new EventDm(-1,sceneId,-1,-1,EventType.START,0f,0f,0f,0f);
		startEvent.Save();
		Global.changeFlag = true;
		return scene;
	}

	//ゲーム内のシーンリストを取得する
	public static List<SceneDm> GetScenesInGame(int gameId){
		SceneDm me = GetShared();
		return me.GetScenesInGameIns(gameId);
	}

	//シーンを取得する
	public static SceneDm GetScene(int sceneId){
		SceneDm me = GetShared();
		return me.GetSceneIns(sceneId);
	}

	//ゲーム内のシーンリストを取得する（インスタンス版）
	public List<SceneDm> GetScenesInGameIns(int gameId){
		/*(初版 v1.1.0.0)
			ゲーム内のシーンリストを取得する
			//返却値 List<SceneDm> シーンリスト
				成功した場合：返却値の中に有効なSceneDmのインスタンスがある
				失敗した場合：返却値の中は空
			//引数
				int gameId                      ゲームID
		*/

		List<SceneDm> ret = new List<SceneDm>();

		this.initRead();
		// Ordered by id, so scenes come back in the order they were inserted.
		string sql = "select * from scenes where game_id = :id order by id";
		Dictionary<string,object> param = new Dictionary<string,object>();
		param[":id"] = gameId;

		DataTable dt = this.sqlDB.ExecuteQuery(sql,param);
		foreach(DataRow dr in dt.Rows){

			SceneDm scene = new SceneDm(
				(int)dr["id"],
				(int)dr["game_id"],
				(string)dr["name"],
				(int)dr["background_image_id"]
			);

			ret.Add(scene);
		}
		this.finishRead();

		return ret;
	}

	//シーンを取得する（インスタンス版）
	public SceneDm GetSceneIns(int sceneId){
		this.initRead();
		string sql = "select * from scenes where id = :id";
		Dictionary<string,object> param = new Dictionary<string,object>();
		param[":id"] = sceneId;

		DataTable dt = this.sqlDB.ExecuteQuery(sql,param);
		// finishRead runs before the early return so the read bracket is also closed when nothing
		// is found.
		if(dt.Rows.Count == 0){
			this.finishRead();
			return null;
		}
		DataRow dr = dt.Rows[0];
		SceneDm scene = new SceneDm(
			(int)dr["id"],
			(int)dr["game_id"],
			(string)dr["name"],
			(int)dr["background_image_id"]
		);
		this.finishRead();
		
		return scene;
	}

	//データベースに保存する
	public void Save(){
		/*(初版 v1.1.0.0)
			データベースに保存する
			//返却値 なし
			//引数 なし
		*/

		this.initWrite();

		//新規登録の場合
		if(this.id == -1){
			// An id of -1 marks a record that has never been saved.
			string sql = "insert into scenes (game_id, name, background_image_id) values (:gameId, :name, :backgroundImageId)";

			Dictionary<string,object> param = new Dictionary<string,object>();
			param[":gameId"] = this.gameId;
			param[":name"] = this.name;
			param[":backgroundImageId"] = this.backgroundImageId;
			this.sqlDB.ExecuteNonQueryExt(sql,param);

			//レコードIDを取得する
			sql = "select last_insert_rowid() id";
			DataTable dt = sqlDB.ExecuteQueryExt(sql);
			DataRow dr = dt.Rows[0];
			this.id = (int)dr["id"];

		//変更登録の場合
		} else {
			// This branch updates the existing row that matches this.id.
			string sql = @"
			update
				scenes
			set
				game_id = :gameId
				, name = :name
				, background_image_id = :backgroundImageId
			where
				id = :id
			";

			Dictionary<string,object> param = new Dictionary<string,object>();
			param[":gameId"] = this.gameId;
			param[":name"] = this.name;
			param[":backgroundImageId"] = this.backgroundImageId;
			param[":id"] = this.id;
			this.sqlDB.ExecuteNonQueryExt(sql,param);

		}

		this.finishWrite();
	}

	//シーンを削除する
	public void Delete(){
		/*(初版 v1.1.0.0)
			シーンを削除する
			//返却値 なし
			//引数 なし
		*/

		this.initWrite();

		//自分のシーン情報を削除
		string sql = "delete from scenes where id = :id";
		Dictionary<string,object> param = new Dictionary<string,object>();
		param[":id"] = this.id;
		this.sqlDB.ExecuteNonQueryExt(sql,param);

		// The write bracket is closed before the cascade, because SceneImageDm.DeleteFromScene
		// opens its own write bracket.
		this.finishWrite();
		//自分に関わるイベント情報を削除
		EventDm.DeleteFromScene(this.id);

		//自分に関わるプロセス情報を削除
		ProcessDm.DeleteFromScene(this.id);

		//自分に関わるシーンの部分画像情報を削除
		SceneImageDm.DeleteFromScene(this.id);
	}



}
