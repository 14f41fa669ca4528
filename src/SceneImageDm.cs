/*
 * Part images placed on a scene, kept in the scene_images table. Each row holds a rect, an image
 * id and an integer visibility flag. Static methods use a lazily created shared instance, and
 * every query sits between initRead and finishRead, or between initWrite and finishWrite.
 * CreateImageDtos turns the rows into SceneImageDto objects by resolving the image id to a path
 * and the flag to a bool. CheckDelete scans the image-related processes in a game for references
 * to this part image before it is removed.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections.Generic;

//シーンのイメージのデータクラス
public class SceneImageDm: BaseDm {

	/// <summary>
	/// Stored as an integer. CreateImageDtos maps 1 to true and any other value to false.
	/// </summary>
	public const int INVISIBLE = 0;
	public const int VISIBLE = 1;

	private int id;
	private int sceneId;
	private float x;
	private float y;
	private float width;
	private float height;
	private int imageId;
	private int visible;
	/// <summary>
	/// A placeholder instance used only to run the query methods for the static helpers.
	/// </summary>
	private static SceneImageDm shared;

	public SceneImageDm(int id = -1, int sceneId = -1, float x = 0f, float y = 0f, float width = 0f, float height = 0f, int imageId = -1, int visible = VISIBLE){
		this.id = id;
		this.sceneId = sceneId;
		this.x = x;
		this.y = y;
		this.width = width;
		this.height = height;
		this.imageId = imageId;
		this.visible = visible;
	}

	//自分のIDを取得する
	public int GetId(){
		return this.id;
	}

	//シーンIDを取得する
	public int GetSceneId(){
		return this.sceneId;
	}

	//x座標をセットする
	public void SetX(float x){
		this.x = x;
	}

	//x座標を取得する
	public float GetX(){
		return this.x;
	}

	//y座標をセットする
	public void SetY(float y){
		this.y = y;
	}

	//y座標を取得する
	public float GetY(){
		return this.y;
	}

	//幅をセットする
	public void SetWidth(float width){
		this.width = width;
	}

	//幅を取得する
	public float GetWidth(){
		return this.width;
	}

	//高さをセットする
	public void SetHeight(float height){
		this.height = height;
	}

	//高さを取得する
	public float GetHeight(){
		return this.height;
	}

	//画像IDをセットする
	public void SetImageId(int imageId){
		this.imageId = imageId;
	}

	//画像IDを取得する
	public int GetImageId(){
		return this.imageId;
	}

	//表示・非表示をセットする
	public void SetVisible(int visible){
		this.visible = visible;
	}

	//表示・非表示を取得する
	public int GetVisible(){
		return this.visible;
	}


	//共有オブジェクトを取得する
	public static SceneImageDm GetShared(){
		if(shared == null){
			shared = new SceneImageDm();
		}
		return shared;
	}

	//シーンの中の部分画像のDTO配列を作成する
	public static SceneImageDto[] CreateImageDtos(int sceneId){
		List<SceneImageDm> list = GetSceneImages(sceneId);
		List<SceneImageDto> retList = new List<SceneImageDto>();
		foreach(SceneImageDm item in list){
			ImageDm image = ImageDm.GetImage(item.GetImageId());
			// The scene is looked up again only to name it in the error. The first part image with
			// no matching image stops the export.
			if(image == null){
				SceneDm scene = SceneDm.GetScene(item.GetSceneId());
				throw new System.Exception(scene.GetName() + "の部分画像が設定されていない箇所があります。");
			}
			SceneImageDto dto = new SceneImageDto(
				item.GetId(),
				new RectDto(
					item.GetX(),
					item.GetY(),
					item.GetWidth(),
					item.GetHeight()
				),
				image.GetPath(),
				item.GetVisible() == VISIBLE
			);
			retList.Add(dto);
		}

		return retList.ToArray();
	}

	//シーンのイメージリストを取得する
	public static List<SceneImageDm> GetSceneImages(int sceneId){
		SceneImageDm me = GetShared();
		return me.GetSceneImagesIns(sceneId);
	}

	//シーンのイメージを取得する
	public static SceneImageDm GetSceneImage(int id){
		SceneImageDm me = GetShared();
		return me.GetSceneImageIns(id);
	}

	//シーンに紐付いているシーンイメージ情報を削除する
	public static void DeleteFromScene(int sceneId){
		SceneImageDm me = GetShared();
		me.DeleteFromSceneIns(sceneId);
	}

	//シーンのイメージリストを取得する
	public List<SceneImageDm> GetSceneImagesIns(int sceneId){
		/*(初版 v1.1.0.0)
			シーンのイメージリストを取得する
			//返却値 List<SceneImageDm> シーンのイメージリスト
				成功した場合：返却値の中に有効なSceneImageDmのインスタンスがある
				失敗した場合：返却値の中は空
			//引数
				int sceneId                      シーンID
		*/

		List<SceneImageDm> ret = new List<SceneImageDm>();

		this.initRead();
		// There is no order by, so the rows come back in whatever order the database returns.
		string sql = "select * from scene_images where scene_id = :sceneId";
		Dictionary<string,object> param = new Dictionary<string,object>();
		param[":sceneId"] = sceneId;

		DataTable dt = this.sqlDB.ExecuteQuery(sql,param);
		foreach(DataRow dr in dt.Rows){

			SceneImageDm sceneImage = new SceneImageDm(
				(int)dr["id"],
				(int)dr["scene_id"],
				System.Convert.ToSingle(dr["x"]),
				System.Convert.ToSingle(dr["y"]),
				System.Convert.ToSingle(dr["width"]),
				System.Convert.ToSingle(dr["height"]),
				(int)dr["image_id"],
				(int)dr["visible"]
			);

			ret.Add(sceneImage);
		}
		this.finishRead();

		return ret;
	}

	//シーンのイメージを取得する
	public SceneImageDm GetSceneImageIns(int id){
		/*(初版 v1.1.0.0)
			シーンのイメージを取得する
			//返却値 SceneImageDm シーンのイメージ
				取得できた場合：有効なSceneImageDmのインスタンスが返却される
				取得できない場合：nullが返却される
			//引数
				int id                      取得したいシーンのイメージのID
		*/

		this.initRead();
		string sql = "select * from scene_images where id = :id";
		Dictionary<string,object> param = new Dictionary<string,object>();
		param[":id"] = id;

		DataTable dt = this.sqlDB.ExecuteQuery(sql,param);
		// finishRead runs before returning null so the read bracket is always closed.
		if(dt.Rows.Count == 0){
			this.finishRead();
			return null;
		}
		DataRow dr = dt.Rows[0];

		SceneImageDm sceneImage = new SceneImageDm(
			(int)dr["id"],
			(int)dr["scene_id"],
			System.Convert.ToSingle(dr["x"]),
			System.Convert.ToSingle(dr["y"]),
			System.Convert.ToSingle(dr["width"]),
			System.Convert.ToSingle(dr["height"]),
			(int)dr["image_id"],
			(int)dr["visible"]
		);

		this.finishRead();

		return sceneImage;
	}

	public void Save(){
		/*(初版 v1.1.0.0)
			シーンのイメージをデータベースに保存する
			//返却値 なし
			//引数 なし
		*/
		this.initWrite();
		//新規登録の場合
		if(this.id == -1){
			string sql = @"
			insert into scene_images (
				scene_id,
				x,
				y,
				width,
				height,
				image_id,
				visible
			) values (
				:sceneId,
				:x,
				:y,
				:width,
				:height,
				:imageId,
				:visible
			)
			";

			Dictionary<string,object> param = new Dictionary<string,object>();
			param[":sceneId"] = this.sceneId;
			// Floats are widened to double for the parameters. For example, 0.1f becomes
			// 0.100000001490116. Reads use Convert.ToSingle to turn the stored value back into a
			// float.
			param[":x"] = System.Convert.ToDouble(this.x);
			param[":y"] = System.Convert.ToDouble(this.y);
			param[":width"] = System.Convert.ToDouble(this.width);
			param[":height"] = System.Convert.ToDouble(this.height);
			param[":imageId"] = this.imageId;
			param[":visible"] = this.visible;
			this.sqlDB.ExecuteNonQueryExt(sql,param);

			//レコードIDを取得する
			sql = "select last_insert_rowid() id";
			DataTable dt = sqlDB.ExecuteQueryExt(sql);
			DataRow dr = dt.Rows[0];
			this.id = (int)dr["id"];

		//変更登録の場合
		} else {
			string sql = @"
			update
				scene_images
			set
				scene_id = :sceneId,
				x = :x,
				y = :y,
				width = :width,
				height = :height,
				image_id = :imageId,
				visible = :visible
			where
				id = :id
			";

			Dictionary<string,object> param = new Dictionary<string,object>();
			param[":sceneId"] = this.sceneId;
			param[":x"] = System.Convert.ToDouble(this.x);
			param[":y"] = System.Convert.ToDouble(this.y);
			param[":width"] = System.Convert.ToDouble(this.width);
			param[":height"] = System.Convert.ToDouble(this.height);
			param[":imageId"] = this.imageId;
			param[":visible"] = this.visible;
			param[":id"] = this.id;
			this.sqlDB.ExecuteNonQueryExt(sql,param);

		}
		this.finishWrite();
	}

	/// <summary>
	/// Removes only this row. Reference checks are left to CheckDelete, which this method does not
	/// call.
	/// </summary>
	public void Delete(){
		/*(初版 v1.1.0.0)
			シーンのイメージを削除する
			//返却値 なし
			//引数 なし
		*/

		this.initWrite();
		//自分のデータを削除
		string sql = "delete from scene_images where id = :id";
		Dictionary<string,object> param = new Dictionary<string,object>();
		param[":id"] = this.id;
		this.sqlDB.ExecuteNonQueryExt(sql,param);

		this.finishWrite();
	}

	//シーンのイメージを削除する
	public void DeleteFromSceneIns(int sceneId){
		/*(初版 v1.1.0.0)
			シーンに紐づいているシーンのイメージを削除する
			//返却値 なし
			//引数
				int sceneId           シーンID
		*/

		this.initWrite();
		// Deletes every part image of the scene in one statement, which SceneDm.Delete uses in its
		// cascade.
		string sql = "delete from scene_images where scene_id = :sceneId";
		Dictionary<string,object> param = new Dictionary<string,object>();
		param[":sceneId"] = sceneId;
		this.sqlDB.ExecuteNonQueryExt(sql,param);
		this.finishWrite();
	}

	//指定したゲーム内でのシーンイメージ利用箇所の確認
	public bool CheckDelete(int gameId){
		//チェック対象とするプロセスタイプ
		List<int> checkTargets = new List<int>(){
			Process.SHOW_IMAGE,
			Process.HIDE_IMAGE,
			Process.CHANGE_IMAGE
		};

		//プロセスの数だけループする
		foreach(ProcessDm process in ProcessDm.GetProcessesInGame(gameId)){
			//チェックが必要なプロセスの場合
			if(checkTargets.IndexOf(process.GetProcessType()) > -1){
				// The referenced image id from the process value.
				int value = 0;
				//メニュー画像設定の場合
				if(process.GetProcessType() == Process.CHANGE_IMAGE){
					//メニュー画像設定のバリューはコロン区切りになっているので
					//画像IDだけを抜き出す
					value = int.Parse(process.GetValue().Split(':')[0]);
				} else {
					// int.Parse throws FormatException when the value is not a plain integer.
					value = int.Parse(process.GetValue());
				}
				//対象のIDが削除対象と一致した場合
				if(value == this.id){
					return false;
				}
			}
		}

		return true;
	}

}
