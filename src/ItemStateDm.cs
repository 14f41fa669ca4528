/*
 * Stores the states an item can be in, in the item_states table, each tied to a game, an item and
 * an image. Static helpers go through a lazily created shared instance that runs each query inside
 * the inherited initRead/finishRead or initWrite/finishWrite pair. New states get a default name
 * from the owning item's state counter, which ItemDm.IncrementStateCounter saves before the name
 * is built. The export turns states into ItemStateDto arrays with image paths and event DTOs, and
 * CheckDelete refuses states that a CHANGE_STATE process targets or that are their item's start
 * state.
 */
using System.Collections.Generic;
using System.Data;

public class ItemStateDm : BaseDm
{
    /// <summary>
    /// Row id. -1 means not yet inserted, which Save uses to pick insert or update.
    /// </summary>
    private int id;
    private string name;
    private int gameId;
    private int itemId;
    /// <summary>
    /// Stays -1 until an image is set. CreateItemStateDtos throws when GetImage finds nothing for
    /// this id.
    /// </summary>
    private int imageId;
    /// <summary>
    /// Lazily created instance through which the static helpers reach the inherited database
    /// members.
    /// </summary>
    private static ItemStateDm shared;

    public ItemStateDm (int id = -1, string name = "", int gameId = -1, int itemId = -1, int imageId = -1)
    {
        this.id = id;
        this.name = name;
        this.gameId = gameId;
        this.itemId = itemId;
        this.imageId = imageId;
    }

    public int GetId ()
    {
        return id;
    }

    public void SetName (string name)
    {
        this.name = name;
    }

    public string GetName ()
    {
        return name;
    }

    public int GetGameId ()
    {
        return gameId;
    }

    public int GetItemId ()
    {
        return itemId;
    }

    public void SetImageId (int value)
    {
        imageId = value;
    }

    public int GetImageId ()
    {
        return imageId;
    }

    public static ItemStateDm GetShared ()
    {
        if (shared == null) {
            shared = new ItemStateDm ();
        }
        return shared;
    }

    /// <summary>
    /// item is read on every path for its id, so it must not be null. A null name also bumps and
    /// saves the item's state counter, so the third default-named state of an item becomes state3.
    /// </summary>
    public static ItemStateDm CreateItemState (string name = null, int gameId = -1, ItemDm item = null)
    {
        if (name == null) {
            item.IncrementStateCounter ();
            name = "state" + item.GetStateCounter ();            
        }

        // The new state starts with image id -1 and is inserted immediately, so it has an id on
        // return.
        ItemStateDm itemState = new ItemStateDm (-1, name, gameId, item.GetId (), -1);
        itemState.Save ();
        
        Global.changeFlag = true;
        
        return itemState;
    }

    /// <summary>
    /// States are taken in id order. Each one must have an image found by ImageDm.GetImage,
    /// otherwise the method throws with a Japanese message naming the owning item.
    /// </summary>
    public static ItemStateDto[] CreateItemStateDtos (int itemId)
    {
        List<ItemStateDm> itemStatesList = GetItemStates (itemId);
        List<ItemStateDto> itemStateDtosList = new List<ItemStateDto> ();
        foreach (ItemStateDm itemState in itemStatesList) {
            ImageDm image = ImageDm.GetImage (itemState.GetImageId ());
            if (image == null) {
                ItemDm item = ItemDm.GetItem (itemState.GetItemId ());
                throw new System.Exception (item.GetName () + "のアイテム状態で画像が設定されていない箇所があります。");
            }
            ItemStateDto itemStateDto = new ItemStateDto (
                                            itemState.GetId (),
                                            image.GetPath (),
                                            EventDm.CreateItemStateEventDtos (itemState.GetId ())
                                        );
            itemStateDtosList.Add (itemStateDto);
        }
        return itemStateDtosList.ToArray ();
    }

    public static List<ItemStateDm> GetItemStates (int itemId)
    {
        ItemStateDm shared = GetShared ();
        return shared.GetItemStatesIns (itemId);
    }

    public static ItemStateDm GetItemState (int id)
    {
        ItemStateDm shared = GetShared ();
        return shared.GetItemStateIns (id);
    }

    public static void DeleteFromItem (int itemId)
    {
        ItemStateDm shared = GetShared ();
        shared.DeleteFromItemIns (itemId);
    }

    /// <summary>
    /// Returns an empty list when the item has no states; rows come back in id order.
    /// </summary>
    public List<ItemStateDm> GetItemStatesIns (int itemId)
    {
        List<ItemStateDm> itemStatesList = new List<ItemStateDm> ();

        initRead();
        string query = "select * from item_states where item_id = :itemId order by id";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":itemId"] = itemId;
        DataTable table = sqlDB.ExecuteQuery (query, parameters);
        foreach (DataRow row in table.Rows) {
            ItemStateDm itemState = new ItemStateDm (
                                        (int)row ["id"],
                                        (string)row ["name"],
                                        (int)row ["game_id"],
                                        (int)row ["item_id"],
                                        (int)row ["image_id"]
                                    );
            itemStatesList.Add (itemState);
        }
        finishRead();

        return itemStatesList;
    }

    /// <summary>
    /// Returns null when no row has the id; only the first row is read.
    /// </summary>
    public ItemStateDm GetItemStateIns (int id)
    {
        ItemStateDm itemState = null;

        initRead();
        string query = "select * from item_states where id = :id";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":id"] = id;
        DataTable table = sqlDB.ExecuteQuery (query, parameters);
        foreach (DataRow row in table.Rows) {
            itemState = new ItemStateDm (
                            (int)row ["id"],
                            (string)row ["name"],
                            (int)row ["game_id"],
                            (int)row ["item_id"],
                            (int)row ["image_id"]
                        );
            break;
        }
        finishRead();

        return itemState;
    }

    /// <summary>
    /// Inserts when id is -1 and updates otherwise. After an insert, id holds the new row id, so
    /// later calls update the same row.
    /// </summary>
    public void Save ()
    {
        initWrite();
        if (id == -1) {
            string query = @"
            insert into item_states (
                name,
                game_id,
                item_id,
                image_id
            ) values (
                :name,
                :gameId,
                :itemId,
                :imageId
            )
            ";
            Dictionary<string, object> parameters = new Dictionary<string, object> ();
            parameters [":name"] = name;
            parameters [":gameId"] = gameId;
            parameters [":itemId"] = itemId;
            parameters [":imageId"] = imageId;
            sqlDB.ExecuteNonQueryExt (query, parameters);
            // Reads the id of the row just inserted on this connection, so no other insert may
            // come between these two statements.
            query = "select last_insert_rowid() id";
            DataTable table = sqlDB.ExecuteQueryExt (query, null);
            DataRow row = table.Rows [0];
            id = (int)row ["id"];
        } else {
            string query = @"
            update
                item_states
            set
                name = :name,
                game_id = :gameId,
                item_id = :itemId,
                image_id = :imageId
            where
                id = :id
            ";
            Dictionary<string, object> parameters = new Dictionary<string, object> ();
            parameters [":name"] = name;
            parameters [":gameId"] = gameId;
            parameters [":itemId"] = itemId;
            parameters [":imageId"] = imageId;
            parameters [":id"] = id;
            sqlDB.ExecuteNonQueryExt (query, parameters);
            query = "select last_insert_rowid() id";
            DataTable table = sqlDB.ExecuteQueryExt (query, null);
        }
        finishWrite();
    }

    /// <summary>
    /// Deletes the row, then the events and processes keyed by this state id. The owning item's
    /// start_state_id is left as it is; CheckDelete guards that case instead.
    /// </summary>
    public void Delete ()
    {
        initWrite();
        string query = "delete from item_states where id = :id";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":id"] = id;
        sqlDB.ExecuteNonQueryExt (query, parameters);
        finishWrite();
        EventDm.DeleteFromItemState (id);
        ProcessDm.DeleteFromItemState (id);
    }

    /// <summary>
    /// Removes every state of the item in one statement, then the item's events and processes by
    /// item id. ItemDm.Delete reaches these by-item deletions through here as well.
    /// </summary>
    public void DeleteFromItemIns (int itemId)
    {
        initWrite();
        string query = "delete from item_states where item_id = :itemId";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":itemId"] = itemId;
        sqlDB.ExecuteNonQueryExt (query, parameters);
        finishWrite();

        EventDm.DeleteFromItem (itemId);
        ProcessDm.DeleteFromItem (itemId);
    }

    /// <summary>
    /// Runs two checks: any CHANGE_STATE process in the game whose value parses to this id blocks
    /// deletion, and so does being the item's start state. For example, state 7 with a process
    /// valued "7" returns false before the item is even loaded.
    /// </summary>
    public bool CheckDelete ()
    {
        List<ProcessDm> processes = ProcessDm.GetProcessesInGame (gameId);
        foreach (ProcessDm process in processes) {
            int type = process.GetProcessType ();	
            if (type == Process.CHANGE_STATE) {
                if (int.Parse (process.GetValue ()) == id) {
                    return false;
                }	
            }
        }
        // The owning item is loaded only after the process scan passes. GetItem returns null for a
        // missing id, so the item must exist here.
        ItemDm item = ItemDm.GetItem (itemId);
        if (item.GetStartStateId () == id) {
            return false;
        }
        return true;
    }
}
