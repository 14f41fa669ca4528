/*
 * Turns a condition value string into a display label, the flag or item it refers to, and a value
 * index. The constructor runs CreateLabel once and copies the CondResult fields, so a Cond does
 * not change after it is built. CondResult only carries those four values from CreateLabel back to
 * the constructor.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

//条件文の内容ロジッククラス
public class Cond {

	//プロパティ
	private int id;
	private ItemDm item;
	private FlagDm flag;
	private string label;
	private string valueOrg;
	/// <summary>
	/// Set by CreateLabel: 0 for a flag ON test and 1 for OFF, the parsed number for a num test, 0
	/// for use_item, 1 for has_item, and -1 for anything else.
	/// </summary>
	private int valueIndex;

	public Cond(int id = -1, string valueOrg = ""){
		this.id = id;
		this.valueOrg = valueOrg;
		CondResult ret = CreateLabel(valueOrg);
		this.label = ret.GetLabel();
		this.item = ret.GetItem();
		this.flag = ret.GetFlag();
		this.valueIndex = ret.GetValueIndex();
	}

	//条件のValueを取得する
	public string GetValueOrg(){
		return this.valueOrg;
	}

	//ラベルを取得する
	public string GetLabel(){
		return this.label;
	}

	//フラグを取得する
	public FlagDm GetFlag(){
		return this.flag;
	}

	//アイテムを取得する
	public ItemDm GetItem(){
		return this.item;
	}

	//Valueのインデックスを作成する
	public int GetValueIndex(){
		return this.valueIndex;
	}


	//条件のValueからラベルを作成する
	public static CondResult CreateLabel(string valueOrg){
		// Formats read here: "flag:ID=t|f", "num:ID=N", "use_item:ID" and "has_item:ID"; any other
		// non-empty value falls into the item branch, and the empty value gives an empty label.
		string[] tmpArray = valueOrg.Split(':');
		// Example: "flag:3=t" splits into "flag" and "3=t", then into "3" and "t". That gives flag
		// 3, the label "<name>がONなら" and valueIndex 0.
		string type = tmpArray[0];
		string label = string.Empty;
		FlagDm flag = null;
		ItemDm item = null;
		int valueIndex = -1;
		if(type == "flag" || type == "num"){
			//フラグが対象の場合
			string[] values = tmpArray[1].Split('=');
			flag = FlagDm.GetFlag(int.Parse(values[0]));
			if(type == "flag"){
				label = flag.GetName() + "が" + (values[1] == "t" ? "ON" : "OFF") + "なら";
				valueIndex = (values[1] == "t" ? 0 : 1);
			} else {
				label = flag.GetName() + "=" + values[1] + "なら";
				// For "num:3=5" the label is "<name>=5なら" and valueIndex is 5. int.Parse throws on
				// a value that is not a number.
				valueIndex = int.Parse(values[1]);
			}
		} else if(valueOrg != string.Empty){
			//アイテムが対象の場合
			item = ItemDm.GetItem(int.Parse(tmpArray[1]));
			// For any other item type the item is still looked up, but the label stays empty and
			// valueIndex stays -1.
			if(type == "use_item"){
				label = item.GetName() + "を使っていたら";
				valueIndex = 0;
			} else if(type == "has_item"){
				label = item.GetName() + "を持っていたら";
				valueIndex = 1;
			}
		}

		CondResult ret = new CondResult(label,flag,item,valueIndex);
		return ret;
	}

}

//条件から生成した戻り値
public class CondResult {
	//プロパティ
	private string label;
	private FlagDm flag;
	private ItemDm item;
	private int valueIndex;

	public CondResult(string label, FlagDm flag, ItemDm item, int valueIndex){
		this.label = label;
		this.item = item;
		this.flag = flag;
		this.valueIndex = valueIndex;
	}

	//ラベルを取得する
	public string GetLabel(){
		return this.label;
	}

	//フラグを取得する
	public FlagDm GetFlag(){
		return this.flag;
	}
	//アイテムを取得する
	public ItemDm GetItem(){
		return this.item;
	}
	//Valueのインデックスを作成する
	public int GetValueIndex(){
		return this.valueIndex;
	}

}
