using UnityEngine;
using UnityEngine.SceneManagement;

//ゲーム内の共有静的値を持つロジッククラス
public class Global {
	//変更があったかの判定
	public static bool changeFlag = false;
}
