/*
 * Stores game items in the items table and loads them back, pairing each item with the item state
 * it starts in. Static calls go through one lazily created shared instance, whose instance methods
 * run each query between the initRead/finishRead or initWrite/finishWrite calls inherited from
 * BaseDm. Creating an item takes two saves: the first insert yields an id, the start state is
 * created against that id, and a second save records the start state's id. Deleting one item also
 * clears its states, events and processes, and the export builds ItemDto arrays that nest each
 * item's state DTOs.
 */
using System.Collections.Generic;
using System.Data;

public class ItemDm : BaseDm
{
    /// <summary>
    /// Row id. -1 means the item is not yet inserted, and Save uses this to choose between insert
    /// and update.
    /// </summary>
    private int id;
    private int gameId;
    private string name;
    /// <summary>
    /// Id of the item_states row the item begins in. It stays -1 until CreateItem assigns one.
    /// </summary>
    private int startStateId;
    /// <summary>
    /// Lazily created instance that the static helpers use to reach the inherited database members.
    /// </summary>
    private static ItemDm shared;
    /// <summary>
    /// Loaded start state object. CreateItem and the two read methods fill it, but Save never
    /// writes it; only startStateId is stored.
    /// </summary>
    private ItemStateDm startState;
    /// <summary>
    /// Counts states created with default names and is stored in the state_counter column. A value
    /// of 2 means the next default state is named state3.
    /// </summary>
    private int stateCounter;

    /// <summary>
    /// The defaults describe an unsaved item with no start state; the read methods pass every
    /// column explicitly.
    /// </summary>
    public ItemDm (int id = -1, int gameId = -1, string name = "", int startStateId = -1, int stateCounter = 0)
    {
        this.id = id;
        this.gameId = gameId;
        this.name = name;
        this.startStateId = startStateId;
        this.stateCounter = stateCounter;
    }

    public int GetId ()
    {
        return id;
    }

    public int GetGameId ()
    {
        return gameId;
    }

    public void SetName (string value)
    {
        name = value;
    }

    public string GetName ()
    {
        return name;
    }

    public void SetStartStateId (int value)
    {
        startStateId = value;
    }

    public int GetStartStateId ()
    {
        return startStateId;
    }

    /// <summary>
    /// Saves at once so the bumped counter is persisted before CreateItemState builds a name from
    /// it. If id is still -1, this Save inserts a new row.
    /// </summary>
    public void IncrementStateCounter ()
    {
        stateCounter++;
        Save ();
    }

    public int GetStateCounter ()
    {
        return stateCounter;
    }

    /// <summary>
    /// Null for items built with the constructor alone. It is set only by CreateItem, GetItemsIns
    /// and GetItemIns.
    /// </summary>
    public ItemStateDm GetStartState ()
    {
        return startState;
    }

    /// <summary>
    /// Creates the shared instance on the first call; later calls return the same object.
    /// </summary>
    public static ItemDm GetShared ()
    {
        if (shared == null) {
            shared = new ItemDm ();
        }
        return shared;
    }

    /// <summary>
    /// Loads the game's items in id order and turns each into an ItemDto of id, name, start state
    /// id and state DTOs. Building the state DTOs throws when a state has no image, so one
    /// incomplete item stops the whole export.
    /// </summary>
    public static ItemDto[] CreateItemDtos (int gameId)
    {
        List<ItemDm> itemsList = GetItems (gameId);
        List<ItemDto> itemDtosList = new List<ItemDto> ();
        foreach (ItemDm item in itemsList) {
            ItemDto itemDto = new ItemDto (
                                  item.GetId (),
                                  item.GetName (),
                                  item.GetStartStateId (),
                                  ItemStateDm.CreateItemStateDtos (item.GetId ())
                              );
            itemDtosList.Add (itemDto);
        }
        return itemDtosList.ToArray ();
    }

    /// <summary>
    /// When name is null, the game's item counter is bumped and appended. A counter that becomes 3
    /// yields the name item3.
    /// </summary>
    public static ItemDm CreateItem (GameDm game = null, string name = null)
    {
        if (name == null) {
            game.IncrementItemCounter ();
            name = "item" + game.GetItemCounter ();
        }

        // This first save has id -1, so it inserts and sets id, which the start state needs as its
        // item id.
        ItemDm item = new ItemDm (-1, game.GetId (), name, -1, 0);
        item.Save ();
        // A null name makes CreateItemState bump and save this item's state counter, so a fresh
        // item's start state is named state1.
        ItemStateDm startState = ItemStateDm.CreateItemState (null, game.GetId (), item);
        item.SetStartStateId (startState.GetId ());
        item.startState = startState;
        // The second save sees a real id and updates the row, now storing the start state id.
        item.Save ();
        
        Global.changeFlag = true;
        
        return item;
    }

    public static List<ItemDm> GetItems (int gameId)
    {
        ItemDm shared = GetShared ();
        return shared.GetItemsIns (gameId);
    }

    public static ItemDm GetItem (int id)
    {
        ItemDm shared = GetShared ();
        return shared.GetItemIns (id);
    }

    public static void DeleteFromGame (int gameId)
    {
        ItemDm shared = GetShared ();
        shared.DeleteFromGameIns (gameId);
    }

    /// <summary>
    /// Each row costs one extra query to load its start state. A start_state_id with no matching
    /// row leaves startState null. An unknown game id returns an empty list.
    /// </summary>
    public List<ItemDm> GetItemsIns (int gameId)
    {
        List<ItemDm> itemsList = new List<ItemDm> ();

        initRead();
        string query = "select * from items where game_id = :gameId order by id";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":gameId"] = gameId;
        DataTable table = sqlDB.ExecuteQuery (query, parameters);
        foreach (DataRow row in table.Rows) {
            ItemDm item = new ItemDm (
                              (int)row ["id"],
                              (int)row ["game_id"],
                              (string)row ["name"],
                              (int)row ["start_state_id"],
                              (int)row ["state_counter"]
                          );
            item.startState = ItemStateDm.GetItemState (item.GetStartStateId ());
            itemsList.Add (item);
        }
        finishRead();

        return itemsList;
    }

    /// <summary>
    /// Returns null when no row has the id; the loop stops after the first row.
    /// </summary>
    public ItemDm GetItemIns (int id)
    {
        ItemDm item = null;

        initRead();
        string query = "select * from items where id = :id";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":id"] = id;
        DataTable table = sqlDB.ExecuteQuery (query, parameters);
        foreach (DataRow row in table.Rows) {
            item = new ItemDm (
                       (int)row ["id"],
                       (int)row ["game_id"],
                       (string)row ["name"],
                       (int)row ["start_state_id"],
                       (int)row ["state_counter"]
                   );
            item.startState = ItemStateDm.GetItemState (item.GetStartStateId ());
            break;
        }
        finishRead();

        return item;
    }

    /// <summary>
    /// Inserts when id is -1 and updates otherwise. After an insert, id holds the new row id, so
    /// later calls update that row.
    /// </summary>
    public void Save ()
    {
        initWrite();
        if (id == -1) {
            string query = @"
            insert into items (
                game_id,
                name,
                start_state_id,
                state_counter
            ) values (
                :gameId,
                :name,
                :startStateId,
                :stateCounter
            )
            ";
            Dictionary<string, object> parameters = new Dictionary<string, object> ();
            parameters [":gameId"] = gameId;
            parameters [":name"] = name;
            parameters [":startStateId"] = startStateId;
            parameters [":stateCounter"] = stateCounter;
            sqlDB.ExecuteNonQueryExt (query, parameters);
            // last_insert_rowid() reports the most recent insert on this connection, so nothing
            // may insert between the two statements.
            query = "select last_insert_rowid() id";
            DataTable table = sqlDB.ExecuteQueryExt (query, null);
            DataRow row = table.Rows [0];
            id = (int)row ["id"];
        } else {
            string query = @"
            update
                items
            set
                game_id = :gameId,
                name = :name,
                start_state_id = :startStateId,
                state_counter = :stateCounter
            where
                id = :id
            ";
            Dictionary<string, object> parameters = new Dictionary<string, object> ();
            parameters [":gameId"] = gameId;
            parameters [":name"] = name;
            parameters [":startStateId"] = startStateId;
            parameters [":stateCounter"] = stateCounter;
            parameters [":id"] = id;
            sqlDB.ExecuteNonQueryExt (query, parameters);
            query = "select last_insert_rowid() id";
            DataTable table = sqlDB.ExecuteQueryExt (query, null);
        }
        finishWrite();
    }

    /// <summary>
    /// Deletes the item row first. The state, event and process deletions run after finishWrite,
    /// and the state and process helpers each open their own write.
    /// </summary>
    public void Delete ()
    {
        initWrite();
        string query = "delete from items where id = :id";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":id"] = id;
        sqlDB.ExecuteNonQueryExt (query, parameters);
        finishWrite();
        ItemStateDm.DeleteFromItem (id);
        EventDm.DeleteFromItem (id);
        ProcessDm.DeleteFromItem (id);
    }

    /// <summary>
    /// Items are loaded before anything is deleted because the event and process deletions are
    /// keyed by item id. The items rows are removed afterwards in one statement by game id.
    /// </summary>
    public void DeleteFromGameIns (int gameId)
    {
        List<ItemDm> items = GetItems (gameId);
        foreach (ItemDm item in items) {
            EventDm.DeleteFromItem (item.GetId ());
            ProcessDm.DeleteFromItem (item.GetId ());
        }

        initWrite();
        string query = "delete from items where game_id = :gameId";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":gameId"] = gameId;
        sqlDB.ExecuteNonQueryExt (query, parameters);
        finishWrite();
    }

    /// <summary>
    /// Returns false when any GET_ITEM process in the game stores this item's id as its value; for
    /// example, a GET_ITEM process valued "5" blocks deleting item 5. Each value is read with
    /// int.Parse.
    /// </summary>
    public bool CheckDelete ()
    {
        List<ProcessDm> processes = ProcessDm.GetProcessesInGame (gameId);
        foreach (ProcessDm process in processes) {
            if (process.GetProcessType () == Process.GET_ITEM) {
                if (int.Parse (process.GetValue ()) == id) {
                    return false;
                }	
            }
        }
        return true;
    }
}
