/*
 * Runtime item that pairs an ItemDto with the id of its current state. Every call to GetSprite or
 * GetEvents looks that state up again in the DTO, so state must be an id found in itemStates.
 */
using UnityEngine;

//アイテムクラス
class Item
{
	//プロパティ
	private int state;				//アイテムの状態ID
	ItemDto itemDto;				//アイテムのデータ

	//コンストラクタ
	public Item(ItemDto itemDto = null){
		this.itemDto = itemDto;

		//初期状態のアイテム状態にセットする
		if(itemDto != null){
			// With a null DTO, state stays at 0 and GetId returns -1.
			this.state = itemDto.startState;
		}
	}

	//アイテムIDを取得する
	public int GetId(){
		if(itemDto != null){
			return this.itemDto.id;
		}
		return -1;
	}

	//アイテム状態をセットする
	public void SetState(int value){
		this.state = value;
	}

	//アイテムのイメージを取得する
	public Sprite GetSprite(){
		if(itemDto != null){
			return this.itemDto.GetItemState(this.state).GetSprite();
		}
		return null;
	}

	//アイテム状態のイベント一式を取得する
	public EventDto[] GetEvents(){
		return this.itemDto.GetItemState(state).events;
	}

}
