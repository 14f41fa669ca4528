//フラグクラス
class Flag
{
	//プロパティ
	private int type;			//フラグの種類
	/// <summary>
	/// A flag holds both an integer and a boolean. type, a FlagType constant, says which one
	/// matters, but neither setter checks it.
	/// </summary>
	private int value;			//フラグの数値
	private bool flag;			//フラグの真偽

	//コンストラクタ
	public Flag(int type, int value = 0, bool flag = false){
		//コンストラクタの引数を初期値としてセットする
		this.type = type;
		this.value = value;
		this.flag = flag;
	}

	//真偽をセットする
	public void SetFlag(bool value){
		this.flag = value;
	}
	//真偽を取得する
	public bool GetFlag(){
		return this.flag;
	}

	//値をセットする
	public void SetValue(int value){
		this.value = value;
	}

	//値を取得する
	public int GetValue(){
		return this.value;
	}

}

/// <summary>
/// BOOL and INT are the values stored in Flag.type and FlagDto.type.
/// </summary>
class FlagType {
	public const int BOOL = 0;
	public const int INT = 1;
}
