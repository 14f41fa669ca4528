/*
 * Keeps rows of the images table, and the image files they point to, in step through BaseDm's
 * read/write helpers and ImageUtil. A row with id -1 is unsaved: Save inserts it and reads back
 * the new id, and updates all columns otherwise. The static methods run their queries through one
 * lazily made shared instance. CheckDelete reports whether anything in the game still refers to an
 * image. AddDefaultImages creates one default row and one file for each character of a fixed list
 * of digits and letters.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Data model for one image row. The type is one of the TYPE_ constants.
/// </summary>
public class ImageDm : BaseDm {
    /// <summary>
    /// Stored in the type column. DeleteFromGameIns walks them as the range 0 to 3, so the values
    /// must stay consecutive from TYPE_SCENE to TYPE_SCENE_PART_DEFAULT.
    /// </summary>
    public const int TYPE_SCENE = 0;
    public const int TYPE_SCENE_PART = 1;
    public const int TYPE_ITEM = 2;
    public const int TYPE_SCENE_PART_DEFAULT = 3;
    
    private int id;
    private int gameId;
    private string name;
    /// <summary>
    /// Relative file path passed to ImageUtil to read, write and delete the file.
    /// </summary>
    private string path;
    private int type;
    static private ImageDm shared;

    public ImageDm(int id = -1, int gameId = -1, string name = "", string path = "", int type = -1) {
        this.id = id;
        this.gameId = gameId;
        this.name = name;
        this.path = path;
        this.type = type;
    }

    public int GetId() {
        return this.id;
    }

    public string GetName() {
        return this.name;
    }

    public void SetPath(string value) {
        this.path = value;
    }

    public string GetPath() {
        return this.path;
    }

    public int GetImageType() {
        return this.type;
    }

    /// <summary>
    /// Created on the first call and reused; the static methods use it only to run queries.
    /// </summary>
    public static ImageDm GetShared() {
        if (ImageDm.shared == null) {
            ImageDm.shared = new ImageDm();
        }

        return ImageDm.shared;
    }

    public static List<ImageDm> GetImagesInGame(int gameId, int type) {
        ImageDm imageDm = GetShared();
        return imageDm.GetImagesInGameIns(gameId, type);
    }

    public static ImageDm GetImage(int imageId) {
        ImageDm imageDm = GetShared();
        return imageDm.GetImageIns(imageId);
    }

    public static void DeleteFromGame(int gameId) {
        ImageDm imageDm = GetShared();
        imageDm.DeleteFromGameIns(gameId);
    }

    public static void AddDefaultImages(int gameId) {
        ImageDm imageDm = GetShared();
        imageDm.AddDefaultImagesIns(gameId);
    }

    /// <summary>
    /// Returns only the game's rows of the given type, or an empty list when none match.
    /// </summary>
    public List<ImageDm> GetImagesInGameIns(int gameId, int type) {
        List<ImageDm> results = new List<ImageDm>();
        this.initRead();

        string sql = "select * from images where game_id = :id and type = :type";
        Dictionary<string, object> paramDic = new Dictionary<string, object>();
        paramDic[":id"] = gameId;
        paramDic[":type"] = type;
        DataTable dataTable = this.sqlDB.ExecuteQuery(sql, paramDic);

        foreach (DataRow row in dataTable.Rows) {
            ImageDm imageDm = new ImageDm(
                id : (int)row["id"],
                gameId : (int)row["game_id"],
                name : (string)row["name"],
                path : (string)row["path"],
                type : (int)row["type"]
            );

            results.Add(imageDm);
        }

        this.finishRead();

        return results;
    }

    /// <summary>
    /// Returns null when no row has this id; finishRead runs on both exits.
    /// </summary>
    public ImageDm GetImageIns(int imageId) {
        this.initRead();
        
        string sql = "select * from images where id = :id";
        Dictionary<string, object> paramDic = new Dictionary<string, object>();
        paramDic[":id"] = imageId;
        DataTable dataTable = this.sqlDB.ExecuteQuery(sql, paramDic);

        if (dataTable.Rows.Count == 0) {
            this.finishRead();
            return null;   
        }

        DataRow row = dataTable.Rows[0];
        ImageDm imageDm = new ImageDm(
            id : (int)row["id"],
            gameId : (int)row["game_id"],
            name : (string)row["name"],
            path : (string)row["path"],
            type : (int)row["type"]
        );

        this.finishRead();

        return imageDm;
    }

    /// <summary>
    /// Inserts when id is -1 and updates every column otherwise. After an insert, the rowid read
    /// back becomes the id, so later calls update.
    /// </summary>
    public void Save() {
        this.initWrite();

        if (this.id == -1) {
            string sql = "insert into images (game_id, name, path, type) values (:gameId, :name, :path, :type)";
            
            Dictionary<string, object> paramDic = new Dictionary<string, object>();
            paramDic[":gameId"] = this.gameId;
            paramDic[":name"] = this.name;
            paramDic[":path"] = this.path;
            paramDic[":type"] = this.type;

            this.sqlDB.ExecuteNonQueryExt(sql, paramDic);

            sql = "select last_insert_rowid() id";
            DataTable idTable = this.sqlDB.ExecuteQueryExt(sql);
            DataRow idRow = idTable.Rows[0];
            this.id = (int)idRow["id"];
        } else {
            string sql = @"
            update
                images
            set
                game_id = :gameId
                , name = :name
                , path = :path
                , type = :type
            where
                id = :id
            ";

            Dictionary<string, object> paramDic = new Dictionary<string, object>();
            paramDic[":gameId"] = this.gameId;
            paramDic[":name"] = this.name;
            paramDic[":path"] = this.path;
            paramDic[":type"] = this.type;
            paramDic[":id"] = this.id;

            this.sqlDB.ExecuteNonQueryExt(sql, paramDic);
        }

        this.finishWrite();
    }

    /// <summary>
    /// The file is deleted before the row, so if the SQL fails the row stays while its file is
    /// already gone. CheckDelete is not called here.
    /// </summary>
    public void Delete() {
        ImageUtil.DeleteFile(this.path);

        this.initWrite();
        
        string sql = "delete from images where id = :id";
        Dictionary<string, object> paramDic = new Dictionary<string, object>();
        paramDic[":id"] = this.id;
        this.sqlDB.ExecuteNonQueryExt(sql, paramDic);

        this.finishWrite();
    }

    /// <summary>
    /// Returns false as soon as the image is in use as a scene background, a scene image, an item
    /// state or a change-image step. Returns true only when none of these use it.
    /// </summary>
    public bool CheckDelete() {
        // Scenes are checked first, each by its background and then by its scene images. The first
        // match ends the search.
        List<SceneDm> scenes = SceneDm.GetScenesInGame(this.gameId);

        foreach (SceneDm scene in scenes) {
            if (scene.GetBackgroundImageId() == this.id) {
                return false;
            }
            List<SceneImageDm> sceneImages = SceneImageDm.GetSceneImages(scene.GetId());
            foreach (SceneImageDm sceneImage in sceneImages) {
                if (sceneImage.GetImageId() == this.id) {
                    return false;
                }
            }
        }

        List<ItemDm> items = ItemDm.GetItems(this.gameId);
        foreach (ItemDm item in items) {
            List<ItemStateDm> itemStates = ItemStateDm.GetItemStates(item.GetId());
            foreach (ItemStateDm itemState in itemStates) {
                if (itemState.GetImageId() == this.id) {
                    return false;
                }
            }
        }

        List<ProcessDm> processes = ProcessDm.GetProcessesInGame(this.gameId);
        foreach (ProcessDm process in processes) {
            if (process.GetProcessType() == Process.CHANGE_IMAGE) {
                // The image id of a change-image step comes after the colon. A malformed value throws
                // here.
                int imageId = int.Parse(process.GetValue().Split(':')[1]);
                if (imageId == this.id) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Removes every image row of the game, and the file of each row.
    /// </summary>
    public void DeleteFromGameIns(int gameId) {
        // Files are removed only for rows of types 0 through 3, while the SQL below deletes rows
        // of any type in the game.
        for (int type = TYPE_SCENE; type <= TYPE_SCENE_PART_DEFAULT; type++) {
            foreach (ImageDm image in this.GetImagesInGameIns(gameId, type)) {
                ImageUtil.DeleteFile(image.GetPath());
            }
        }

        this.initWrite();

        string sql = "delete from images where game_id = :gameId";
        Dictionary<string, object> paramDic = new Dictionary<string, object>();
        paramDic[":gameId"] = gameId;
        this.sqlDB.ExecuteNonQueryExt(sql, paramDic);

        this.finishWrite();
    }

    /// <summary>
    /// For each character, loads "&lt;char&gt;.png" from the defaultimages bundle. It stores the
    /// texture as a TYPE_SCENE_PART_DEFAULT row and as a .jpg file named after the texture; for
    /// game 7 and a texture named "A", the path is "7/A.jpg". The row is saved before the file is
    /// written.
    /// </summary>
    public void AddDefaultImagesIns(int gameId) {
        string str = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        for (int i = 0; i < str.Length; i++) {
            Texture2D tex = AssetBundleUtil.LoadAsset("defaultimages", str[i].ToString() + ".png") as Texture2D;
            string path = gameId.ToString() + "/" + tex.name + ".jpg";
            ImageDm imageDm = new ImageDm(
                id : -1,
                gameId : gameId,
                name : tex.name,
                path : path,
                type : ImageDm.TYPE_SCENE_PART_DEFAULT
            );
            imageDm.Save();
            ImageUtil.WriteFile(path, tex);
        }
    }
}
