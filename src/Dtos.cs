/*
 * Serializable data objects that describe a whole game. RootDto holds the scenes, flags, items,
 * processes and images, and each record is found by its id. After the data is filled in, Init must
 * be called with textures keyed by image path. Init swaps null arrays for empty ones and builds a
 * Sprite for each image reference, and DestroyTex later releases them. GetImages lists each
 * distinct image path the game uses. GetImages and DestroyTex loop over the arrays without null
 * checks, so they rely on those arrays being non-null, which Init ensures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
//ゲームのDTO
public class RootDto {
	public string gameId;
	public string gameName;
	/// <summary>
	/// Matched against SceneDto.id by GetScene, so it is a scene id and not an array index.
	/// </summary>
	public int startSceneId;
	public int endSceneId;
	public SceneDto[] scenes;
	public FlagDto[] flags;
	public ItemDto[] items;
	public ProcessDto[] processes;
	public ImageDto[] images;

	public RootDto(
		string gameId = "",
		string gameName = "",
		int startSceneId = -1,
		int endSceneId = -1,
		SceneDto[] scenes = null,
		FlagDto[] flags = null,
		ItemDto[] items = null,
		ProcessDto[] processes = null,
		ImageDto[] images = null
	){
		this.gameId = gameId;
		this.gameName = gameName;
		this.startSceneId = startSceneId;
		this.endSceneId = endSceneId;
		this.scenes = scenes;
		this.flags = flags;
		this.items = items;
		this.processes = processes;
		this.images = images;
	}

	//スタートシーンを取得する
	public SceneDto GetStartScene(){
		return GetScene(this.startSceneId);
	}

	//指定のシーンを取得する
	public SceneDto GetScene(int sceneId){
		// A linear search where the first scene with a matching id wins. It returns null when no
		// scene matches.
		foreach(SceneDto scene in this.scenes){
			if(scene.id == sceneId){
				return scene;
			}
		}
		return null;
	}

	//初期化を行う
	public void Init(Dictionary<string,Texture2D> dic){
		// Each null array becomes empty so the loops below and in later calls can iterate it
		// without a null check.
		if(scenes == null){
			this.scenes = new SceneDto[0];
		}

		if(flags == null){
			this.flags = new FlagDto[0];
		}

		if(items == null){
			this.items = new ItemDto[0];
		}

		if(processes == null){
			this.processes = new ProcessDto[0];
		}

		if(images == null){
			this.images = new ImageDto[0];
		}

		// Every child reads its texture from the same dictionary. The Dictionary indexer throws
		// KeyNotFoundException if an image path has no entry.
		foreach(SceneDto scene in this.scenes){
			scene.Init(dic);
		}

		foreach(ItemDto item in this.items){
			item.Init(dic);
		}

		foreach(ProcessDto process in processes){
			process.Init();
		}

		foreach(ImageDto image in images){
			image.Init(dic);
		}
	}

	//テクスチャの破棄を行う
	public void DestroyTex(){
		foreach(SceneDto scene in scenes){
			scene.DestroyTex();
		}
		foreach(ItemDto item in items){
			item.DestroyTex();
		}
		foreach(ImageDto image in images){
			image.DestroyTex();
		}
	}

	//このゲーム内で利用するすべての画像を取得する
	public List<string> GetImages(){
		List<string> ret = new List<string>();

		// The list order is standalone images, then each scene's background followed by its part
		// images, then each item state's image. Contains drops repeats, so two scenes that share
		// one background add a single entry.
		foreach(ImageDto image in this.images){
			if(!ret.Contains(image.image)){
				ret.Add(image.image);
			}
		}
		foreach(SceneDto scene in scenes){
			if(!ret.Contains(scene.backgroundImage)){
				ret.Add(scene.backgroundImage);
			}
			foreach(SceneImageDto sceneImage in scene.images){
				if(!ret.Contains(sceneImage.image)){
					ret.Add(sceneImage.image);
				}
			}
		}
		foreach(ItemDto item in items){
			foreach(ItemStateDto state in item.itemStates){
				if(!ret.Contains(state.image)){
					ret.Add(state.image);
				}
			}
		}

		return ret;
	}
}

[Serializable]
//シーンのDTO
public class SceneDto {
	public int id;
	public string name;
	public string backgroundImage;
	public EventDto startEvent;
	public EventDto[] clickEvents;
	public int leftSceneId;
	public int rightSceneId;
	public int bottomSceneId;
	public SceneImageDto[] images;
	//以下は保存対象外
	private Sprite bgImage;
	private Texture2D tex;

	public SceneDto(
		int id = -1,
		string name = "",
		string backgroundImage = "",
		EventDto startEvent = null,
		EventDto[] clickEvents = null,
		int leftSceneId = -1,
		int rightSceneId = -1,
		int bottomSceneId = -1,
		SceneImageDto[] images = null
	){
		this.id = id;
		this.name = name;
		this.backgroundImage = backgroundImage;
		this.startEvent = startEvent;
		this.clickEvents = clickEvents;
		this.leftSceneId = leftSceneId;
		this.rightSceneId = rightSceneId;
		this.bottomSceneId = bottomSceneId;
		this.images = images;
	}

	//背景画像を取得する
	public Sprite GetBgImage(){
		return bgImage;
	}

	//初期化を行う
	public void Init(Dictionary<string,Texture2D> dic){
		if(images == null){
			this.images = new SceneImageDto[0];
		}

		if(clickEvents == null){
			this.clickEvents = new EventDto[0];
		}

		// This is the dictionary's own Texture2D and not a copy, so other DTOs with the same image
		// path hold the same object. The sprite covers the whole texture, with its pivot at the
		// bottom-left corner (Vector2.zero).
		tex = dic[backgroundImage];
		bgImage = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);

		foreach(EventDto ev in clickEvents){
			ev.Init();
		}

		foreach(SceneImageDto image in images){
			image.Init(dic);
		}
	}


	//テクスチャの破棄を行う
	public void DestroyTex(){
		// Destroys the shared texture from the dictionary as well as this scene's sprite, and then
		// does the same for each part image.
		GameObject.Destroy(tex);
		GameObject.Destroy(bgImage);
		foreach(SceneImageDto image in images){
			image.DestroyTex();
		}
	}
}

[Serializable]
//シーンイメージのDTO
public class SceneImageDto {
	public int id;
	public RectDto rect;
	public string image;
	/// <summary>
	/// Converted from SceneImageDm's integer flag, where only the value 1 gives true.
	/// </summary>
	public bool visible;

	//以下は保存対象外
	private Sprite sprite;
	private Texture2D tex;

	public SceneImageDto(
		int id = -1,
		RectDto rect = null,
		string image = "",
		bool visible = true
	){
		this.id = id;
		this.rect = rect;
		this.image = image;
		this.visible = visible;
	}


	//初期化を行う
	public void Init(Dictionary<string,Texture2D> dic){
		// Same pattern as the scene background: the texture is shared from the dictionary and the
		// sprite uses the full texture rect with a bottom-left pivot.
		tex = dic[image];
		sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
	}

	//背景画像を取得する
	public Sprite GetSprite(){
		return sprite;
	}

	//テクスチャの破棄を行う
	public void DestroyTex(){
		GameObject.Destroy(tex);
		GameObject.Destroy(sprite);
	}
}

[Serializable]
//矩形のDTO
public class RectDto {
	public float x;
	public float y;
	public float width;
	public float height;

	public RectDto(
		float x = 0f,
		float y = 0f,
		float width = 0f,
		float height = 0f
	){
		this.x = x;
		this.y = y;
		this.width = width;
		this.height = height;
	}

	/// <summary>
	/// Converts to a Unity Rect, with x and y as the position and width and height as the size.
	/// </summary>
	public Rect GetRect(){
		return new Rect(x,y,width,height);
	}

}

[Serializable]
//イベントのDTO
public class EventDto {
	public RectDto clickRect;
	/// <summary>
	/// Holds process ids. Init replaces null with an empty array.
	/// </summary>
	public int[] processes;

	public EventDto(
		RectDto clickRect = null,
		int[] processes = null
	){
		this.clickRect = clickRect;
		this.processes = processes;
	}

	public void Init(){
		if(processes == null){
			processes = new int[0];
		}
	}
}

[Serializable]
//アイテムのDTO
public class ItemDto {
	public int id;
	public string name;
	/// <summary>
	/// An item-state id looked up by GetItemState, not an index into itemStates.
	/// </summary>
	public int startState;
	public ItemStateDto[] itemStates;

	public ItemDto(
		int id = -1,
		string name = "",
		int startState = -1,
		ItemStateDto[] itemStates = null
	){
		this.id = id;
		this.name = name;
		this.startState = startState;
		this.itemStates = itemStates;
	}

	//初期状態のアイテムステートを取得する
	public ItemStateDto GetStartState(){
		return this.GetItemState(this.startState);
	}

	//指定のアイテムステートを取得する
	public ItemStateDto GetItemState(int itemStateId){
		// The first state with a matching id wins. It returns null when no state matches,
		// including for the default startState of -1.
		foreach(ItemStateDto itemState in this.itemStates){
			if(itemState.id == itemStateId){
				return itemState;
			}
		}
		return null;
	}

	//初期化を行う
	public void Init(Dictionary<string,Texture2D> dic){
		if(itemStates == null){
			this.itemStates = new ItemStateDto[0];
		}
		foreach(ItemStateDto state in this.itemStates){
			state.Init(dic);
		}
	}

	//テクスチャの破棄を行う
	public void DestroyTex(){
		foreach(ItemStateDto state in this.itemStates){
			state.DestroyTex();
		}
	}
}

[Serializable]
//アイテムステートのDTO
public class ItemStateDto {
	public int id;
	public string image;
	public EventDto[] events;

	//保存対象外
	private Sprite sprite;
	private Texture2D tex;

	public ItemStateDto(
		int id = -1,
		string image = "",
		EventDto[] events = null
	){
		this.id = id;
		this.image = image;
		this.events = events;
	}


	//画像を取得する
	public Sprite GetSprite(){
		return this.sprite;
	}

	//初期化を行う
	public void Init(Dictionary<string,Texture2D> dic){
		if(this.events == null){
			this.events = new EventDto[0];
		}

		// Builds the sprite from the shared dictionary texture. A path missing from the dictionary
		// throws here.
		tex = dic[image];
		sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);

		foreach(EventDto ev in events){
			ev.Init();
		}
	}


	//テクスチャの破棄を行う
	public void DestroyTex(){
		GameObject.Destroy(tex);
		GameObject.Destroy(sprite);
	}
}

[Serializable]
//画像のDTO
public class ImageDto {
	public int id;
	public string image;

	//以下は保存対象外
	private Sprite sprite;
	private Texture2D tex;

	public ImageDto(
		int id = -1,
		string image = ""
	){
		this.id = id;
		this.image = image;
	}

	//スプライトを取得する
	public Sprite GetSprite(){
		return this.sprite;
	}

	//初期化を行う
	public void Init(Dictionary<string,Texture2D> dic){
		tex = dic[image];
		sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
	}

	//テクスチャの破棄を行う
	public void DestroyTex(){
		GameObject.Destroy(tex);
		GameObject.Destroy(sprite);
	}
}

[Serializable]
//フラグのDTO
public class FlagDto {
	public int id;
	public string name;
	/// <summary>
	/// Holds a FlagType constant. The constructor default is FlagType.BOOL.
	/// </summary>
	public int type;

	public FlagDto(
		int id = -1,
		string name = "",
		int type = FlagType.BOOL
	){
		this.id = id;
		this.name = name;
		this.type = type;
	}
}

[Serializable]
//プロセスのDTO
public class ProcessDto {
	public int id;
	public int type;
	public string value;
	public int[] children;
	//以下は保存対象外
	[NonSerialized]
	public int parent;
	[NonSerialized]
	public List<int> childrenList;

	public ProcessDto(
		int id = -1,
		int type = -1,
		string value = "",
		int[] children = null,
		int parent = -1
	){
		this.id = id;
		this.type = type;
		this.value = value;
		this.children = children;
		this.parent = parent;
		this.childrenList = new List<int>();
	}

	//初期化を行う
	public void Init(){
		// Only children gets a null-to-empty replacement. parent and childrenList are not touched
		// here.
		if(children == null){
			this.children = new int[0];
		}
	}
}

[Serializable]
//ゲームのヘッダのDTO
public class GameHeaderDto {
	public string userId;
	public string gameId;
	public string gameName;
	public string image;
	public int like;
	public int published;
	public string thumbnailUrl;
}

[Serializable]
//ゲームのリストのDTO
public class GameListDto {
	public GameHeaderDto[] games;
}

[Serializable]
//ユーザーのDTO
public class UserDto {
	public string userId;
	public string userName;

}
