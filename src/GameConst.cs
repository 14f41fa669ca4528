using UnityEngine;
using UnityEngine.SceneManagement;

//ゲーム内の定数ロジッククラス
public class GameConst {

	//イメージファイルの拡張子
	public const string IMAGE_EXT = ".jpg";

	//ユーザー名の最大長
	public const int USER_NAME_MAX_LENGTH = 20;

}
