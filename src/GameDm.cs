/*
 * Reads and writes rows of the games table through BaseDm's read/write helpers and the shared
 * sqlDB. It creates games three ways: from scratch, from a sample asset bundle, or as an export
 * tree. An id of -1 marks a game not yet inserted, and Save picks insert or update from it. The
 * static entry points run their queries through one lazily made shared instance. importSampleGame
 * is a coroutine that reads a RootDto, creates rows for images, scenes, items, flags, steps and
 * events, and then rewrites each step value from JSON ids to the new row ids through its
 * id-mapping dictionaries.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Each instance mirrors one games row. Getters and setters only change memory; the Increment
/// methods are the exception, since they also save the row.
/// </summary>
public class GameDm : BaseDm {
    public const int MAX_GAME_NAME_SIZE = 50;

    /// <summary>
    /// -1 until Save inserts the row and reads back the id the database assigned. Save's update
    /// branch and Delete use it as the row key.
    /// </summary>
    private int id;
    private string name;
    private int startSceneId;
    private int endSceneId;
    /// <summary>
    /// The four counters only grow through the Increment methods, and each increment saves the
    /// whole row. importSampleGame uses them to name new rows: an image counter of 4 gives the next
    /// image the name "image5".
    /// </summary>
    private int imageCounter;
    private int sceneCounter;
    private int itemCounter;
    private int flagCounter;
    /// <summary>
    /// Stored as 0 or 1. The bool setters write 1 for true and the getters test for exactly 1, so
    /// any other stored value reads as false.
    /// </summary>
    private int clearFlag;
    private int publicFlag;
    private string publicId;
    /// <summary>
    /// Lazily created instance with id -1. The static methods use it only to run queries.
    /// </summary>
    static private GameDm shared;

    /// <summary>
    /// The defaults describe an unsaved, empty game: id -1, no start or end scene (-1), all
    /// counters at 0 and both flags off. Values are stored without checks.
    /// </summary>
    public GameDm(
        int id = -1, 
        string name = "", 
        int startSceneId = -1,
        int endSceneId = -1,
        int imageCounter = 0,
        int sceneCounter = 0,
        int itemCounter = 0,
        int flagCounter = 0,
        int clearFlag = 0,
        int publicFlag = 0,
        string publicId = ""
    ) {
        this.id = id;
        this.name = name;
        this.startSceneId = startSceneId;
        this.endSceneId = endSceneId;
        this.imageCounter = imageCounter;
        this.sceneCounter = sceneCounter;
        this.itemCounter = itemCounter;
        this.flagCounter = flagCounter;
        this.clearFlag = clearFlag;
        this.publicFlag = publicFlag;
        this.publicId = publicId;
    }

    public int GetId() {
        return this.id;
    }

    public void SetName(string name) {
        this.name = name;
    }

    public string GetName() {
        return this.name;
    }

    public void SetStartSceneId(int value) {
        this.startSceneId = value;
    }

    public int GetStartSceneId() {
        return this.startSceneId;
    }

    public void SetEndSceneId(int value) {
        this.endSceneId = value;
    }

    public int GetEndSceneId() {
        return this.endSceneId;
    }

    public int GetImageCounter() {
        return this.imageCounter;
    }

    public int GetItemCounter() {
        return this.itemCounter;
    }

    public int GetSceneCounter() {
        return this.sceneCounter;
    }

    public int GetFlagCounter() {
        return this.flagCounter;
    }

    public void SetClearFlag(bool value) {
        this.clearFlag = value ? 1 : 0;
    }

    public bool GetClearFlag() {
        return this.clearFlag == 1;
    }

    public void SetPublicFlag(bool value) {
        this.publicFlag = value ? 1 : 0;
    }

    public bool GetPublicFlag() {
        return this.publicFlag == 1;
    }

    public void SetPublicId(string value) {
        this.publicId = value;
    }

    public string GetPublicId() {
        return this.publicId;
    }

    /// <summary>
    /// Each increment does a full Save of this row, so a game that is not inserted yet (id -1) is
    /// inserted by its first increment.
    /// </summary>
    public void IncrementImageCounter() {
        this.imageCounter++;
        this.Save();
    }

    public void IncrementItemCounter() {
        this.itemCounter++;
        this.Save();
    }

    public void IncrementSceneCounter() {
        this.sceneCounter++;
        this.Save();
    }

    public void IncrementFlagCounter() {
        this.flagCounter++;
        this.Save();
    }

    /// <summary>
    /// Created on the first call and reused afterwards; nothing resets it.
    /// </summary>
    public static GameDm GetShared() {
        if (GameDm.shared == null) {
            GameDm.shared = new GameDm();
        }

        return GameDm.shared;
    }

    /// <summary>
    /// The game is passed to SceneDm.CreateScene before this method calls Save on it.
    /// </summary>
    public static GameDm CreateGame(string name) {
        GameDm game = new GameDm(name:name);
        SceneDm scene = SceneDm.CreateScene(game);
        game.SetStartSceneId(scene.GetId());
        // Save comes after SetStartSceneId, so the stored row holds the start scene. It also comes
        // before AddDefaultImages, so the id passed there is the one the game has after saving.
        game.Save();

        ImageDm.AddDefaultImages(game.GetId());

        return game;
    }

    /// <summary>
    /// Static form that delegates to the shared instance; see GetAllIns.
    /// </summary>
    public static List<GameDm> GetAll() {
        GameDm gameDm = GameDm.GetShared();
        return gameDm.GetAllIns();
    }

    /// <summary>
    /// Static form that delegates to the shared instance; see GetGameIns.
    /// </summary>
    public static GameDm GetGame(int gameId) {
        GameDm gameDm = GameDm.GetShared();
        return gameDm.GetGameIns(gameId);
    }

    /// <summary>
    /// Builds the export tree. Change-image steps keep "x:imageId" in their value. Only the image named
    /// after the colon is exported, and each image is exported once however many steps use it.
    /// </summary>
    public RootDto CreateDto() {
        // ProcessDm builds the step DTOs separately. The loop below reads this game's steps again
        // only to collect the images that change-image steps name.
        ProcessDto[] processes = ProcessDm.CreateProcessDtos(this.id);

        List<ImageDto> images = new List<ImageDto>();
        List<int> processedImageIds = new List<int>();
        List<ProcessDm> processesInGame = ProcessDm.GetProcessesInGame(this.id);
        foreach (ProcessDm process in processesInGame) {
            if (process.GetProcessType() == Process.CHANGE_IMAGE) {
                // Throws when a change-image value has no colon or the part after it is not a number.
                int imageId = int.Parse(process.GetValue().Split(':')[1]);
                // GetImage returns null when no row has that id, and the GetId call below then
                // throws.
                ImageDm imageDm = ImageDm.GetImage(imageId);
                if (!processedImageIds.Contains(imageDm.GetId())) {
                    images.Add(new ImageDto(imageDm.GetId(), imageDm.GetPath()));
                    processedImageIds.Add(imageDm.GetId());
                }
            }
        }

        // gameId is exported as an empty string rather than this.id. Scenes, flags and items are
        // built by their own models for this game.
        RootDto dto = new RootDto(
            gameId : "",
            gameName : this.name,
            startSceneId : this.startSceneId,
            endSceneId : this.endSceneId,
            scenes : SceneDm.CreateSceneDtos(this.id),
            flags : FlagDm.CreateFlagDtos(this.id),
            items : ItemDm.CreateItemDtos(this.id),
            processes : processes,
            images : images.ToArray()
        );

        // Textures are keyed by path, so each file is read once even if GetImages lists a path
        // more than once. For example, paths a, b, a lead to two ReadFile calls and a dictionary
        // of two entries, which Init then receives.
        Dictionary<string, Texture2D> texDic = new Dictionary<string, Texture2D>();
        foreach (string path in dto.GetImages()) {
            if (texDic.ContainsKey(path) == false) {
                texDic.Add(path, ImageUtil.ReadFile(path));
            }
        }
        dto.Init(texDic);

        return dto;
    }

    /// <summary>
    /// Returns every game whose deleted_at is null, i.e. not marked by Delete; an empty table gives
    /// an empty list. initRead and finishRead bracket the query.
    /// </summary>
    public List<GameDm> GetAllIns() {
        List<GameDm> results = new List<GameDm>();
        this.initRead();

        string sql = "select * from games where deleted_at is null";
        DataTable dataTable = this.sqlDB.ExecuteQuery(sql);
        foreach (DataRow row in dataTable.Rows) {
            // Each column is cast straight to int or string, so a column holding any other type
            // throws InvalidCastException.
            GameDm gameDm = new GameDm(
                id : (int)row["id"],
                name : (string)row["name"],
                startSceneId : (int)row["start_scene_id"],
                endSceneId : (int)row["end_scene_id"],
                imageCounter : (int)row["image_counter"],
                sceneCounter : (int)row["scene_counter"],
                itemCounter : (int)row["item_counter"],
                flagCounter : (int)row["flag_counter"],
                clearFlag : (int)row["clear_flag"],
                publicFlag : (int)row["public_flag"],
                publicId : (string)row["public_id"]
            );

            results.Add(gameDm);
        }

        this.finishRead();

        return results;
    }

    /// <summary>
    /// Looks a game up by id without checking deleted_at, so a game marked by Delete is still
    /// returned. Returns null when no row matches.
    /// </summary>
    public GameDm GetGameIns(int gameId) {
        this.initRead();
        
        string sql = "select * from games where id = :id";
        Dictionary<string, object> paramDic = new Dictionary<string, object>();
        paramDic[":id"] = gameId;
        DataTable dataTable = this.sqlDB.ExecuteQuery(sql, paramDic);

        foreach (DataRow row in dataTable.Rows) {
            GameDm gameDm = new GameDm(
                id : (int)row["id"],
                name : (string)row["name"],
                startSceneId : (int)row["start_scene_id"],
                endSceneId : (int)row["end_scene_id"],
                imageCounter : (int)row["image_counter"],
                sceneCounter : (int)row["scene_counter"],
                itemCounter : (int)row["item_counter"],
                flagCounter : (int)row["flag_counter"],
                clearFlag : (int)row["clear_flag"],
                publicFlag : (int)row["public_flag"],
                publicId : (string)row["public_id"]
            );

            // finishRead must also run on this early return, as on the no-row path below, so the
            // initRead is matched on both exits.
            this.finishRead();
            return gameDm;
        }

        this.finishRead();
        return null;
    }

    /// <summary>
    /// Inserts when id is -1 and updates every column otherwise. Counters and flags are written as
    /// their stored ints.
    /// </summary>
    public void Save() {
        this.initWrite();

        if (this.id == -1) {
            string sql = @"
            insert into games (
                name, 
                start_scene_id, 
                end_scene_id,
                item_counter, 
                image_counter, 
                scene_counter, 
                flag_counter,
                clear_flag,
                public_flag,
                public_id
            ) values (
                :name, 
                :startSceneId, 
                :endSceneId,
                :itemCounter, 
                :imageCounter, 
                :sceneCounter, 
                :flagCounter,
                :clearFlag,
                :publicFlag,
                :publicId
            )";

            Dictionary<string, object> paramDic = new Dictionary<string, object>();
            paramDic[":name"] = this.name;
            paramDic[":startSceneId"] = this.startSceneId;
            paramDic[":endSceneId"] = this.endSceneId;
            paramDic[":itemCounter"] = this.itemCounter;
            paramDic[":imageCounter"] = this.imageCounter;
            paramDic[":sceneCounter"] = this.sceneCounter;
            paramDic[":flagCounter"] = this.flagCounter;
            paramDic[":clearFlag"] = this.clearFlag;
            paramDic[":publicFlag"] = this.publicFlag;
            paramDic[":publicId"] = this.publicId;

            this.sqlDB.ExecuteNonQueryExt(sql, paramDic);

            // Reads the rowid of the insert just made, inside the same write block, and keeps it
            // as this game's id so later Saves take the update branch.
            sql = "select last_insert_rowid() id";
            DataTable idTable = this.sqlDB.ExecuteQueryExt(sql);
            DataRow idRow = idTable.Rows[0];
            this.id = (int)idRow["id"];

        } else {
            string sql = @"
            update
                games
            set
                name = :name,
                start_scene_id = :startSceneId
                , end_scene_id = :endSceneId
                , item_counter = :itemCounter
                , image_counter = :imageCounter
                , scene_counter = :sceneCounter
                , flag_counter = :flagCounter
                , clear_flag = :clearFlag
                , public_flag = :publicFlag
                , public_id = :publicId
            where
                id = :id
            ";

            Dictionary<string, object> paramDic = new Dictionary<string, object>();
            paramDic[":name"] = this.name;
            paramDic[":startSceneId"] = this.startSceneId;
            paramDic[":endSceneId"] = this.endSceneId;
            paramDic[":itemCounter"] = this.itemCounter;
            paramDic[":imageCounter"] = this.imageCounter;
            paramDic[":sceneCounter"] = this.sceneCounter;
            paramDic[":flagCounter"] = this.flagCounter;
            paramDic[":clearFlag"] = this.clearFlag;
            paramDic[":publicFlag"] = this.publicFlag;
            paramDic[":publicId"] = this.publicId;
            paramDic[":id"] = this.id;

            this.sqlDB.ExecuteNonQueryExt(sql, paramDic);
        }

        this.finishWrite();
    }

    /// <summary>
    /// Stamps deleted_at instead of removing the row, which hides it from GetAllIns. Scenes, items,
    /// images and flags are left in place; DeleteHierarchy removes those.
    /// </summary>
    public void Delete() {
        this.initWrite();
        
        string sql = "update games set deleted_at = CURRENT_TIMESTAMP where id = :id";
        Dictionary<string, object> paramDic = new Dictionary<string, object>();
        paramDic[":id"] = this.id;
        this.sqlDB.ExecuteNonQueryExt(sql, paramDic);

        this.finishWrite();
    }

    /// <summary>
    /// Deletes each scene through SceneDm.Delete, then the game's items, images and flags by game
    /// id. The games row itself is not touched here; Delete marks it separately.
    /// </summary>
    public void DeleteHierarchy() {
        List<SceneDm> scenes = SceneDm.GetScenesInGame(this.id);
        foreach (SceneDm scene in scenes) {
            scene.Delete();
        }

        ItemDm.DeleteFromGame(this.id);
        ImageDm.DeleteFromGame(this.id);
        FlagDm.DeleteFromGame(this.id);
    }

    /// <summary>
    /// Sets all four counters to 0 in memory only. Nothing is written until Save, which
    /// importSampleGame calls right after.
    /// </summary>
    public void ResetCounter() {
        this.flagCounter = 0;
        this.itemCounter = 0;
        this.sceneCounter = 0;
        this.imageCounter = 0;
    }

    /// <summary>
    /// Coroutine that fills the game from the asset bundle named "sample" plus gameId, reading the
    /// file filename plus ".json". It calls progressAction and yields one frame after each of six
    /// phases. callback runs only after the image files are written. A missing dictionary key or an
    /// unparsable value throws and ends the coroutine before callback.
    /// </summary>
    static public IEnumerator importSampleGame(
        int gameId, 
        string filename, 
        System.Action progressAction, 
        System.Action callback
    ) {
        // Each dictionary maps an id used inside the JSON to the id of the row created for it.
        // imagePathDic instead maps an image path to an image row, so scene images with the same
        // path share one row.
        Dictionary<int, int> sceneDic = new Dictionary<int, int>();
        Dictionary<int, int> imageDic = new Dictionary<int, int>();
        Dictionary<int, int> itemDic = new Dictionary<int, int>();
        Dictionary<int, int> itemStateDic = new Dictionary<int, int>();
        Dictionary<int, int> flagDic = new Dictionary<int, int>();
        Dictionary<int, int> processDic = new Dictionary<int, int>();
        Dictionary<int, int> sceneImageDic = new Dictionary<int, int>();
        Dictionary<string, int> imagePathDic = new Dictionary<string, int>();

        string bundleName = "sample" + gameId.ToString();
        TextAsset ta = AssetBundleUtil.LoadAsset(bundleName, filename + ".json") as TextAsset;
        // ta is null if the bundle has no such text asset, and ta.text then throws.
        RootDto data = JsonUtility.FromJson<RootDto>(ta.text);

        // An existing game keeps its row, gets the JSON name and has its counters reset; otherwise
        // the Save below inserts a new game. After an insert, game.GetId() is the new id and the
        // rows below use it. The bundle name and the folder of the written files use gameId.
        GameDm game = GameDm.GetGame(gameId);
        if (game == null) {
            game = new GameDm(name : data.gameName);
        } else {
            game.SetName(data.gameName);
            game.ResetCounter();
        }
        game.Save();
        
        // Skipping ids already seen keeps a repeated JSON image from producing a second row.
        // imagePathDic.Add throws if two images with different ids share one path.
        foreach (ImageDto image in data.images) {
            if (imageDic.ContainsKey(image.id)) continue;

            // The counter is raised, and the game saved, before the name is built, so with a
            // counter of 0 the first image is named "image1".
            game.IncrementImageCounter();
            string filenameImage = "image" + game.GetImageCounter().ToString();
            ImageDm imageDm = new ImageDm(gameId : game.GetId(), name : filenameImage, path : image.image, type : ImageDm.TYPE_SCENE_PART);
            imageDm.Save();
            imagePathDic.Add(image.image, imageDm.GetId());

            imageDic.Add(image.id, imageDm.GetId());
        }

        // The images phase is done. yield return null resumes on the next frame, so the import is
        // spread over several frames.
        progressAction();
        yield return null;

        // Every scene gets a new TYPE_SCENE background row, even when another scene uses the same
        // path.
        foreach (SceneDto scene in data.scenes) {
            game.IncrementImageCounter();
            string filenameBG = "image" + game.GetImageCounter().ToString();
            ImageDm bgImage = new ImageDm(gameId : game.GetId(), name : filenameBG, path : scene.backgroundImage, type : ImageDm.TYPE_SCENE);
            bgImage.Save();

            SceneDm sceneDm = SceneDm.CreateScene(game);
            sceneDm.SetBackgroundImageId(bgImage.GetId());
            sceneDm.Save();
            sceneDic.Add(scene.id, sceneDm.GetId());

            foreach (SceneImageDto sceneImage in scene.images) {
                ImageDm imageDm = null;
                // A path already seen, in data.images or in an earlier scene, reuses that row. A
                // new path creates a TYPE_SCENE_PART row and records it for later reuse.
                if (imagePathDic.ContainsKey(sceneImage.image)) {
                    imageDm = ImageDm.GetImage(imagePathDic[sceneImage.image]);
                } else {
                    game.IncrementImageCounter();
                    string filenameImage = "image" + game.GetImageCounter().ToString();
                    imageDm = new ImageDm(gameId : game.GetId(), name : filenameImage, path : sceneImage.image, type : ImageDm.TYPE_SCENE_PART);
                    imageDm.Save();
                    imagePathDic.Add(sceneImage.image, imageDm.GetId());
                }

                SceneImageDm sceneImageDm = new SceneImageDm(
                    id : -1,
                    sceneId : sceneDm.GetId(),
                    x : sceneImage.rect.x,
                    y : sceneImage.rect.y,
                    width : sceneImage.rect.width,
                    height : sceneImage.rect.height,
                    imageId : imageDm.GetId(),
                    visible : sceneImage.visible ? SceneImageDm.VISIBLE : SceneImageDm.INVISIBLE
                );
                sceneImageDm.Save();
                // Recorded for the hide, show and change-image steps that are remapped further
                // down.
                sceneImageDic.Add(sceneImage.id, sceneImageDm.GetId());
            }
        }

        progressAction();
        yield return null;

        foreach (ItemDto item in data.items) {
            ItemDm itemDm = new ItemDm(gameId : game.GetId(), name : item.name);
            itemDm.Save();
            itemDic.Add(item.id, itemDm.GetId());

            // Each item state gets its own TYPE_ITEM image row, with no reuse by path. It is named
            // from the item's own state counter, e.g. "itemState1" for its first state.
            foreach (ItemStateDto itemState in item.itemStates) {
                game.IncrementImageCounter();
                string filenameItem = "image" + game.GetImageCounter().ToString();
                ImageDm imageDm = new ImageDm(gameId : game.GetId(), name : filenameItem, path : itemState.image, type : ImageDm.TYPE_ITEM);
                imageDm.Save();

                itemDm.IncrementStateCounter();
                string name = "itemState" + itemDm.GetStateCounter().ToString();
                ItemStateDm itemStateDm = new ItemStateDm(gameId : game.GetId(), itemId : itemDm.GetId(), imageId : imageDm.GetId(), name : name);
                itemStateDm.Save();
                itemStateDic.Add(itemState.id, itemStateDm.GetId());
            }

            // startState must be the JSON id of a state already added, normally one of this item's
            // own; any other value makes the lookup throw.
            itemDm.SetStartStateId(itemStateDic[item.startState]);
            itemDm.Save();
        }

        progressAction();
        yield return null;

        foreach (FlagDto flag in data.flags) {
            game.IncrementFlagCounter();
            // Any flag type other than FlagBool is stored as FlagNumber.
            FlagDm flagDm = new FlagDm(gameId : game.GetId(), name : flag.name, type : flag.type == FlagDm.FlagBool ? FlagDm.FlagBool : FlagDm.FlagNumber);
            flagDm.Save();
            flagDic.Add(flag.id, flagDm.GetId());
        }

        // Steps are saved first with their JSON values, which still name JSON ids. The switch over
        // GetProcessesInGame further down rewrites them once every mapping is complete. The loops
        // that follow attach them to scenes, events and parents.
        foreach (ProcessDto process in data.processes) {
            ProcessDm processDm = new ProcessDm(gameId : game.GetId(), type : process.type, value : process.value);
            processDm.Save();
            processDic.Add(process.id, processDm.GetId());
        }

        progressAction();
        yield return null;

        foreach (SceneDto scene in data.scenes) {
            int sceneId = sceneDic[scene.id];
            // -1 means there is no neighbour in that direction, and no move event is made for it.
            if (scene.leftSceneId != -1) {
                EventDm.CreateMoveEvent(game.GetId(), sceneId, scene.leftSceneId, EventType.MOVE_LEFT);
            }
            if (scene.rightSceneId != -1) {
                EventDm.CreateMoveEvent(game.GetId(), sceneId, scene.rightSceneId, EventType.MOVE_RIGHT);
            }
            if (scene.bottomSceneId != -1) {
                EventDm.CreateMoveEvent(game.GetId(), sceneId, scene.bottomSceneId, EventType.MOVE_DOWN);
            }

            // Start-event steps are numbered 0, 1, 2 in listed order. Each is attached to the new
            // scene id and to the start event's id.
            EventDm startEvent = EventDm.GetStartEvent(sceneId);
            int processNumber = 0;
            foreach (int processId in scene.startEvent.processes) {
                ProcessDm processDm = ProcessDm.GetProcess(processDic[processId]);
                processDm.SetSceneId(sceneDic[scene.id]);
                processDm.SetEventId(startEvent.GetId());
                processDm.SetNumber(processNumber);
                processDm.Save();
                processNumber++;
            }

            // Click events store the scene id, -1 for item and item state, and the JSON click
            // rectangle. Their saved id is what their steps attach to, and step numbering starts
            // again at 0 for each event.
            foreach (EventDto ev in scene.clickEvents) {
                EventDm eventDm = new EventDm(
                    -1,
                    sceneId,
                    -1,
                    -1,
                    EventType.NORMAL,
                    ev.clickRect.x,
                    ev.clickRect.y,
                    ev.clickRect.width,
                    ev.clickRect.height
                );
                eventDm.Save();

                processNumber = 0;
                foreach (int processId in ev.processes) {
                    ProcessDm processDm = ProcessDm.GetProcess(processDic[processId]);
                    processDm.SetSceneId(sceneDic[scene.id]);
                    processDm.SetEventId(eventDm.GetId());
                    processDm.SetNumber(processNumber);
                    processDm.Save();
                    processNumber++;
                }
            }
        }

        progressAction();
        yield return null;

        foreach (ItemDto item in data.items) {
            foreach (ItemStateDto itemState in item.itemStates) {
                foreach (EventDto ev in itemState.events) {
                    int itemId = itemDic[item.id];
                    int itemStateId = itemStateDic[itemState.id];

                    // Item-state events store -1 as the scene id and carry the new item and
                    // item-state ids instead.
                    EventDm eventDm = new EventDm(
                        -1,
                        -1,
                        itemId,
                        itemStateId,
                        EventType.NORMAL,
                        ev.clickRect.x,
                        ev.clickRect.y,
                        ev.clickRect.width,
                        ev.clickRect.height
                    );
                    eventDm.Save();

                    // Steps are numbered from 0 in the order they are listed, as for scene events.
                    int processNumber = 0;
                    foreach (int processId in ev.processes) {
                        ProcessDm processDm = ProcessDm.GetProcess(processDic[processId]);
                        processDm.SetItemId(itemDic[item.id]);
                        processDm.SetItemStateId(itemStateDic[itemState.id]);
                        processDm.SetEventId(eventDm.GetId());
                        processDm.SetNumber(processNumber);
                        processDm.Save();
                        processNumber++;
                    }
                }
            }
        }

        // Runs after every top-level step is attached. Each child copies its parent's scene, item,
        // state and event as currently stored, plus the parent id and its place among siblings.
        // For nested steps the outer step must come before the inner one in data.processes;
        // otherwise the grandchildren copy attachment fields the inner step does not have yet.
        foreach (ProcessDto process in data.processes) {
            ProcessDm processDm = ProcessDm.GetProcess(processDic[process.id]);
            int processNumber = 0;
            foreach (int childId in process.children) {
                ProcessDm childProcessDm = ProcessDm.GetProcess(processDic[childId]);
                childProcessDm.SetSceneId(processDm.GetSceneId());
                childProcessDm.SetItemId(processDm.GetItemId());
                childProcessDm.SetItemStateId(processDm.GetItemStateId());
                childProcessDm.SetEventId(processDm.GetEventId());
                childProcessDm.SetParentProcessId(processDic[process.id]);
                childProcessDm.SetNumber(processNumber);
                childProcessDm.Save();
                processNumber++;
            }
        }

        // Rewrites each step value from JSON ids to new row ids, chosen by step type. Types not
        // listed keep their value: newValue stays empty, so no Save happens for them.
        foreach (ProcessDm process in ProcessDm.GetProcessesInGame(game.GetId())) {
            string newValue = string.Empty;

            switch (process.GetProcessType()) {
            // Example: a move value of "3" with sceneDic[3] = 12 becomes "12".
            case Process.MOVE: {
                int sceneId = sceneDic[int.Parse(process.GetValue())];
                newValue = sceneId.ToString();
                break;
            }
            case Process.FLAG: {
                // A flag value has the form "flagId:rest". Only the part before the colon is
                // mapped; the part after it is kept as is.
                string[] items = process.GetValue().Split(':');
                int flagId = flagDic[int.Parse(items[0])];
                newValue =  flagId.ToString() + ":" + items[1];
                break;
            }
            case Process.IF_AND:
            case Process.IF_OR: {
                List<string> conditionList = new List<string>();
                // Conditions are separated by single spaces, and each begins with its type and a
                // colon. Flag and number conditions have the form "type:flagId=value", with only
                // flagId mapped; item conditions have the form "type:itemId". A condition of any
                // other type keeps only its type and colon. Example: a flag condition on JSON flag
                // 4 equal to 1, with flagDic[4] = 9, becomes the same type followed by ":9=1".
                foreach (string condition in process.GetValue().Split(' ')) {
                    string[] items = condition.Split(':');
                    string value = items[0] + ":";
                    switch (items[0]) {
                    case ConditionType.CONDITION_TYPE_FLAG:
                    case ConditionType.CONDITION_TYPE_NUM: {
                        string[] flagNumItems = items[1].Split('=');
                        int flagId = flagDic[int.Parse(flagNumItems[0])];
                        value += flagId.ToString() + "=" + flagNumItems[1];
                        break;
                    }
                    case ConditionType.CONDITION_TYPE_HAS_ITEM:
                    case ConditionType.CONDITION_TYPE_USE_ITEM: {
                        int itemId = itemDic[int.Parse(items[1])];
                        value += itemId.ToString();
                        break;
                    }
                    default:
                        break;
                    }
                    conditionList.Add(value);
                }
                newValue = string.Join(" ", conditionList.ToArray());
                break;   
            }
            case Process.GET_ITEM: {
                int itemId = itemDic[int.Parse(process.GetValue())];
                newValue = itemId.ToString();
                break;
            }
            case Process.CHANGE_STATE: {
                int itemStateId = itemStateDic[int.Parse(process.GetValue())];
                newValue = itemStateId.ToString();
                break;
            }
            // Hide and show steps name a scene image row, so both go through sceneImageDic.
            case Process.HIDE_IMAGE: {
                int sceneImageId = sceneImageDic[int.Parse(process.GetValue())];
                newValue = sceneImageId.ToString();
                break;
            }
            case Process.SHOW_IMAGE : {
                int sceneImageId = sceneImageDic[int.Parse(process.GetValue())];
                newValue = sceneImageId.ToString();
                break;
            }
            // Number steps name a flag, so they are mapped through flagDic.
            case Process.ADD_NUM: {
                int flagId = flagDic[int.Parse(process.GetValue())];
                newValue = flagId.ToString();
                break;
            }
            case Process.CLEAR_NUM: {
                int flagId = flagDic[int.Parse(process.GetValue())];
                newValue = flagId.ToString();
                break;
            }
            case Process.DELETE_ITEM: {
                int itemId = itemDic[int.Parse(process.GetValue())];
                newValue = itemId.ToString();
                break;
            }
            case Process.CHANGE_IMAGE: {
                string[] items = process.GetValue().Split(':');
                // The change-image value has the form "sceneImageId:imageId", and each half is mapped
                // through its own dictionary.
                newValue = sceneImageDic[int.Parse(items[0])].ToString() + ":" + imageDic[int.Parse(items[1])].ToString();
                break;
            }
            default:
                break;
            }

            if (newValue != string.Empty) {
                process.SetValue(newValue);
                process.Save();
            }
        }

        progressAction();
        yield return null;

        // The start and end scenes are set last, once every scene has its new id.
        game.SetStartSceneId(sceneDic[data.startSceneId]);
        game.SetEndSceneId(sceneDic[data.endSceneId]);
        game.Save();

        // The second segment of each path is both the bundle asset name and the file name:
        // "a/b.png" gives "b.png", written under the folder gameId. A path without a slash throws
        // IndexOutOfRangeException.
        foreach (string path in data.GetImages()) {
            string imageFilename = path.Split('/')[1];
            Texture2D tex = AssetBundleUtil.LoadAsset(bundleName, imageFilename) as Texture2D;
            ImageUtil.WriteFile(gameId.ToString() + "/" + imageFilename, tex);
        }

        callback();
    }
}
