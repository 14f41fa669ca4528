/*
 * Stores the actions of a game's events in the processes table. Each row is tied to a game, scene,
 * item, item state and event, and holds a type, a text value, an ordering number and an optional
 * parent id that nests actions under conditional ones. Static helpers go through a lazily created
 * shared instance that queries between the inherited read or write bracket calls. Reads by event
 * rebuild the parent-child tree in memory, the game-wide export flattens it into DTOs with child
 * id arrays, and GetLabel turns a type and its encoded value into display text by loading what the
 * value refers to.
 */
using System.Collections.Generic;
using System.Data;
using UnityEngine;

public class ProcessDm : BaseDm
{
    /// <summary>
    /// Row id. -1 means not yet inserted, which Save uses to choose insert or update.
    /// </summary>
    private int id;
    private int gameId;
    private int sceneId;
    private int itemId;
    private int itemStateId;
    private int eventId;
    /// <summary>
    /// -1 for a top-level action; otherwise the id of the action it is nested under. The read and
    /// export methods use it to rebuild children.
    /// </summary>
    private int parentProcessId;
    /// <summary>
    /// One of the Process constants. It selects how GetLabel decodes value and indexes
    /// Process.Labels.
    /// </summary>
    private int type;
    /// <summary>
    /// Type-specific text: a single id for most types, "flagId:t" for FLAG, "sceneImageId:imageId"
    /// for CHANGE_IMAGE, space-separated conditions for IF_AND and IF_OR, and a sound key for
    /// PLAY_SOUND.
    /// </summary>
    private string value;
    /// <summary>
    /// Ordering key within an event. The reads sort by it and UpdateNumbers rewrites it.
    /// </summary>
    private int number;

    /// <summary>
    /// Filled only by GetProcessesIns and never saved, because the parent link lives in
    /// parentProcessId.
    /// </summary>
    private List<ProcessDm> children;
    /// <summary>
    /// Not read or written by any query here; it is only set and returned through SetLevel and
    /// GetLevel.
    /// </summary>
    private int level;
    private static ProcessDm shared;

    public ProcessDm (int id = -1, int gameId = -1, int sceneId = -1, int itemId = -1,
        int itemStateId = -1, int eventId = -1, int parentProcessId = -1, int type = -1, string value = "", int number = -1)
    {
        this.id = id;
        this.gameId = gameId;
        this.sceneId = sceneId;
        this.itemId = itemId;
        this.itemStateId = itemStateId;
        this.eventId = eventId;
        this.parentProcessId = parentProcessId;
        this.type = type;
        this.value = value;
        this.number = number;
        // Every instance starts with an empty child list, so AddChild needs no null check.
        children = new List<ProcessDm> ();
    }

    public int GetId ()
    {
        return id;
    }

    public int GetGameId ()
    {
        return gameId;
    }

    public void SetSceneId (int value)
    {
        sceneId = value;
    }

    public int GetSceneId ()
    {
        return sceneId;
    }

    public void SetItemId (int value)
    {
        itemId = value;
    }

    public int GetItemId ()
    {
        return itemId;
    }

    public void SetItemStateId (int value)
    {
        itemStateId = value;
    }

    public int GetItemStateId ()
    {
        return itemStateId;
    }

    public void SetEventId (int value)
    {
        eventId = value;
    }

    public int GetEventId ()
    {
        return eventId;
    }

    public void SetParentProcessId (int value)
    {
        parentProcessId = value;
    }

    public int GetParentProcessId ()
    {
        return parentProcessId;
    }

    // Process.CONST
    public int GetProcessType ()
    {
        return type;
    }

    public void SetValue (string value)
    {
        this.value = value;
    }

    // 処理の値
    public string GetValue ()
    {
        return value;
    }

    public void SetNumber (int value)
    {
        number = value;
    }

    public int GetNumber ()
    {
        return number;
    }

    public void SetLevel (int level)
    {
        this.level = level;
    }

    public int GetLevel ()
    {
        return level;
    }

    // 表示用のラベルを作成
    public string GetLabel ()
    {
        // Each branch parses value and loads what it points to. For GET_ITEM, DELETE_ITEM and
        // CHANGE_STATE, the lookup returns null on a missing id, and the following GetName call
        // then throws.
        string processValueLabel = string.Empty;
        switch (type) {
            case Process.MOVE:
                processValueLabel = SceneDm.GetScene (int.Parse (value)).GetName ();
                break;
            case Process.FLAG:
                // The part after the colon must be present; only "t" reads ON, and anything else
                // reads OFF. For example, "4:t" gives flag 4's name followed by "->ON".
                string[] splitted = value.Split (new char[]{':'});
                FlagDm flag = FlagDm.GetFlag (int.Parse (splitted [0]));
                string flagValue_s = splitted [1] == "t" ? "ON" : "OFF";
                processValueLabel = flag.GetName () + "->" + flagValue_s;
                break;
            case Process.ADD_NUM:
                processValueLabel = FlagDm.GetFlag (int.Parse (value)).GetName ();
                break;
            case Process.CLEAR_NUM:
                processValueLabel = FlagDm.GetFlag (int.Parse (value)).GetName ();
                break;
            case Process.SHOW_IMAGE:
            case Process.HIDE_IMAGE:
                // This default stays when the scene image's image id is -1.
                processValueLabel = "画像未設定";
                int imageId = SceneImageDm.GetSceneImage (int.Parse (value)).GetImageId ();
                if (imageId != -1) {
                    processValueLabel = ImageDm.GetImage (imageId).GetName ();
                }
                break;
            case Process.CHANGE_IMAGE:
                string beforeType = string.Empty;
                // The value is "sceneImageId:newImageId". The before name falls back to "nothing"
                // when the scene image's current image cannot be found.
                string[] values = value.Split (new char[]{':'});
                SceneImageDm beforeSceneImage = SceneImageDm.GetSceneImage (int.Parse (values [0]));
                ImageDm beforeImage = ImageDm.GetImage (beforeSceneImage.GetImageId ());
                if (beforeImage == null) {
                    beforeType = "nothing";
                } else {
                    beforeType = beforeImage.GetName ();
                }
                ImageDm afterImage = ImageDm.GetImage (int.Parse (values [1]));
                processValueLabel = beforeType + "->" + afterImage.GetName ();
                break;
            case Process.IF_AND:	// 条件分岐
            case Process.IF_OR:
                List<string> conditionLabels = new List<string> ();
                // Conditions are split on single spaces, labelled one by one through
                // Cond.CreateLabel and then joined. Two conditions a and b under IF_OR give "a OR
                // b".
                string[] conditions = value.Split (new char[]{ ' ' });
                foreach (string condition in conditions) {
                    conditionLabels.Add (Cond.CreateLabel (condition).GetLabel ());
                }
                processValueLabel = string.Join (
                                        (type == Process.IF_AND ? " AND " : " OR "),
                        		        conditionLabels.ToArray ()
                                    );
                break;
            case Process.GET_ITEM:
            case Process.DELETE_ITEM:
                processValueLabel = ItemDm.GetItem (int.Parse (value)).GetName ();
                break;
            case Process.CHANGE_STATE:
                processValueLabel = ItemStateDm.GetItemState (int.Parse (value)).GetName ();
                break;
            case Process.PLAY_SOUND:
                // value is the key into the shared sound list, and that sound's "label" entry is
                // shown.
                processValueLabel = SoundList.GetShared ().sounds [value] ["label"];
                break;
            default:
                // Any other type shows its raw value unchanged.
                processValueLabel = value;
                break;
        }
        // The prefix is looked up in Process.Labels by type, so type must be a valid key there.
        return Process.Labels [type] + ":" + processValueLabel;
    }

    public void AddChild (ProcessDm process)
    {
        children.Add (process);
    }

    public List<ProcessDm> GetChildren ()
    {
        return children;
    }

    public static ProcessDm GetShared ()
    {
        // Creates the shared instance on the first call; later calls return the same object.
        if (shared == null) {
            shared = new ProcessDm ();
        }
        return shared;
    }

    // ロード
    public static int[] GetIds (int eventId)
    {
        // GetProcesses returns only top-level actions in number order, so the ids of nested
        // actions are not in this array.
        List<ProcessDm> processes;
        processes = GetProcesses (eventId);
        int[] ids = new int[processes.Count];
        for (int i = 0; i < processes.Count; i++) {
            ids [i] = processes [i].GetId ();
        }
        return ids;
    }

    public static ProcessDto[] CreateProcessDtos (int gameId)
    {
        ProcessDm shared = GetShared ();
        return shared.CreateProcessDtosIns (gameId);
    }

    public static ProcessDm GetProcess (int id)
    {
        ProcessDm shared = GetShared ();
        return shared.GetProcessIns (id);
    }

    public static List<ProcessDm> GetProcesses (int eventId)
    {
        ProcessDm shared = GetShared ();
        return shared.GetProcessesIns (eventId);
    }

    public static List<ProcessDm> GetProcessesInGame (int gameId)
    {
        ProcessDm shared = GetShared ();
        return shared.GetProcessesInGameIns (gameId);
    }

    public static void UpdateNumbers (List<ProcessDm> processes)
    {
        ProcessDm shared = GetShared ();
        shared.UpdateNumbersIns (processes);
    }

    public static void DeleteFromScene (int sceneId)
    {
        ProcessDm shared = GetShared ();
        shared.DeleteFromSceneIns (sceneId);
    }

    public static void DeleteFromItem (int itemId)
    {
        ProcessDm shared = GetShared ();
        shared.DeleteFromItemIns (itemId);
    }

    public static void DeleteFromItemState (int itemStateId)
    {
        ProcessDm shared = GetShared ();
        shared.DeleteFromItemStateIns (itemStateId);
    }

    public static void DeleteFromEvent (int eventId)
    {
        ProcessDm shared = GetShared ();
        shared.DeleteFromEventIns (eventId);
    }

    /// <summary>
    /// Returns null when no row has the id. The children list stays empty because only one row is
    /// read.
    /// </summary>
    public ProcessDm GetProcessIns (int id)
    {
        ProcessDm process = null;

        initRead();
        string query = "select * from processes where id = :id";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":id"] = id;
        DataTable table = sqlDB.ExecuteQuery (query, parameters);
        if (table.Rows.Count > 0) {
            DataRow row = table.Rows [0];
            process = new ProcessDm (
                          (int)row ["id"],
                          (int)row ["game_id"],
                          (int)row ["scene_id"],
                          (int)row ["item_id"],
                          (int)row ["item_state_id"],
                          (int)row ["event_id"],
                          (int)row ["parent_process_id"],
                          (int)row ["type"],
                          (string)row ["value"],
                          (int)row ["number"]
                      );
        }
        finishRead();

        return process;
    }

    /// <summary>
    /// Builds the tree in two passes. The first maps every row of the event by id in number order,
    /// and the second attaches each action to its parent, or to the result when its parent is -1.
    /// Two passes let a child come before its parent in number order. A parent id that is not among
    /// this event's rows makes the map lookup throw.
    /// </summary>
    public List<ProcessDm> GetProcessesIns (int eventId)
    {
        List<ProcessDm> processes = new List<ProcessDm> ();
        Dictionary<int, ProcessDm> processesMap = new Dictionary<int, ProcessDm> ();
        List<int> keyList = new List<int> ();

        initRead();
        string query = "select * from processes where event_id = :eventId order by number";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":eventId"] = eventId;
        DataTable table = sqlDB.ExecuteQuery (query, parameters);
        foreach (DataRow row in table.Rows) {
            ProcessDm process = new ProcessDm (
                                    (int)row ["id"],
                                    (int)row ["game_id"],
                                    (int)row ["scene_id"],
                                    (int)row ["item_id"],
                                    (int)row ["item_state_id"],
                                    (int)row ["event_id"],
                                    (int)row ["parent_process_id"],
                                    (int)row ["type"],
                                    (string)row ["value"],
                                    (int)row ["number"]
                                );
            // keyList keeps the sorted order, so both the roots and each child list follow number
            // order.
            keyList.Add (process.GetId ());
            processesMap [process.GetId ()] = process;			
        }
        foreach (int key in keyList) {
            ProcessDm process = processesMap [key];
            if (process.GetParentProcessId () != -1) {
                // Rows 10 (parent -1) and 11 (parent 10) give a single root, 10, whose children
                // hold 11.
                processesMap [process.GetParentProcessId ()].AddChild (process);
            } else {
                processes.Add (process);    
            }           
        }
        finishRead();

        return processes;
    }

    /// <summary>
    /// Returns a flat list in scene, event and number order with no children attached. Both
    /// CheckDelete methods scan this list.
    /// </summary>
    public List<ProcessDm> GetProcessesInGameIns (int gameId)
    {
        List<ProcessDm> processes = new List<ProcessDm> ();

        initRead();
        string query = "select * from processes where game_id = :gameId order by scene_id, event_id, number";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":gameId"] = gameId;
        DataTable table = sqlDB.ExecuteQuery (query, parameters);
        foreach (DataRow row in table.Rows) {
            ProcessDm process = new ProcessDm (
                                    (int)row ["id"],
                                    (int)row ["game_id"],
                                    (int)row ["scene_id"],
                                    (int)row ["item_id"],
                                    (int)row ["item_state_id"],
                                    (int)row ["event_id"],
                                    (int)row ["parent_process_id"],
                                    (int)row ["type"],
                                    (string)row ["value"],
                                    (int)row ["number"]
                                );
            processes.Add (process);
        }
        finishRead();

        return processes;
    }

    /// <summary>
    /// Export records for all actions in the game except those under move events.
    /// Children are given as id arrays. A parent filtered out or in another game makes the lookup
    /// throw.
    /// </summary>
    public ProcessDto[] CreateProcessDtosIns (int gameId)
    {
        Dictionary<int, ProcessDto> processDtoDict = new Dictionary<int, ProcessDto> ();
        List<int> processIds = new List<int> ();

        initRead();
        // The inner join with events also drops actions whose event_id matches no event row, in
        // addition to the three excluded move types.
        string query = @"
        select p.id, p.type, p.value, p.parent_process_id
        from processes as p, events as e
        where p.game_id = :gameId
        and e.id = p.event_id
        and e.type != :eventType1
        and e.type != :eventType2
        and e.type != :eventType3
        order by p.scene_id, p.event_id, p.number
        ";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":gameId"] = gameId;
        // 移動イベントを除外
        parameters [":eventType1"] = (int)EventType.MOVE_LEFT;
        parameters [":eventType2"] = (int)EventType.MOVE_RIGHT;
        parameters [":eventType3"] = (int)EventType.MOVE_DOWN;
        DataTable table = sqlDB.ExecuteQuery (query, parameters);
        Debug.Log (table.Rows.Count);
        foreach (DataRow row in table.Rows) {
            ProcessDto processDto;
            int id = (int)row ["id"];
            int type = (int)row ["type"];
            string value = (string)row ["value"];
            int parent = (int)row ["parent_process_id"];
            // children is left null here and is filled from childrenList only after every row has
            // been linked.
            processDto = new ProcessDto (id, type, value, null, parent);
            processIds.Add (processDto.id);
            processDtoDict [processDto.id] = processDto;
        }

        // The second pass keeps query order in the array and appends each id to its parent's
        // childrenList. It relies on the first pass, so a parent that comes later in the order
        // already exists in the dictionary.
        ProcessDto[] processes = new ProcessDto[processIds.Count];
        int index = 0;
        foreach (int processId in processIds) {
            ProcessDto process = processDtoDict [processId];
            if (process.parent != -1) {
                processDtoDict [process.parent].childrenList.Add (process.id);	
            }
            processes [index] = process;
            index++;
        }
        // Copies each list into the children array; a parent that gained 12 and then 13 ends with
        // [12, 13].
        foreach (ProcessDto process in processes) {
            process.children = process.childrenList.ToArray ();
        }
        finishRead();

        return processes;
    }

    /// <summary>
    /// Inserts when id is -1 and reads the new id back from last_insert_rowid(); otherwise it
    /// updates every stored column. children and level are not stored.
    /// </summary>
    public void Save ()
    {
        initWrite();
        if (id == -1) {
            string query = @"
            insert into processes (
                game_id,
                scene_id,
                item_id,
                item_state_id,
                event_id,
                parent_process_id,
                type,
                value,
                number
            ) values (
                :gameId,
                :sceneId,
                :itemId,
                :itemStateId,
                :eventId,
                :parentProcessId,
                :type,
                :value,
                :number
            )
            ";
            Dictionary<string, object> parameters = new Dictionary<string, object> ();
            parameters [":gameId"] = gameId;
            parameters [":sceneId"] = sceneId;
            parameters [":itemId"] = itemId;
            parameters [":itemStateId"] = itemStateId;
            parameters [":eventId"] = eventId;
            parameters [":parentProcessId"] = parentProcessId;
            parameters [":type"] = type;
            parameters [":value"] = value;
            parameters [":number"] = number;
            sqlDB.ExecuteNonQueryExt (query, parameters);
            query = "select last_insert_rowid() id";
            DataTable table = sqlDB.ExecuteQueryExt (query, null);
            DataRow row = table.Rows [0];
            id = (int)row ["id"];
        } else {
            string query = @"
            update
                processes
            set
                game_id = :gameId,
                scene_id = :sceneId,
                item_id = :itemId,
                item_state_id = :itemStateId,
                event_id = :eventId,
                parent_process_id = :parentProcessId,
                type = :type,
                value = :value,
                number = :number
            where
                id = :id
            ";
            Dictionary<string, object> parameters = new Dictionary<string, object> ();
            parameters [":gameId"] = gameId;
            parameters [":sceneId"] = sceneId;
            parameters [":itemId"] = itemId;
            parameters [":itemStateId"] = itemStateId;
            parameters [":eventId"] = eventId;
            parameters [":parentProcessId"] = parentProcessId;
            parameters [":type"] = type;
            parameters [":value"] = value;
            parameters [":number"] = number;
            parameters [":id"] = id;
            sqlDB.ExecuteNonQueryExt (query, parameters);
        }
        finishWrite();
    }

    /// <summary>
    /// One parameter dictionary is reused, both keys are overwritten for each action, and all
    /// updates share one write bracket. Only number changes, so callers set the new numbers on the
    /// objects first; actions numbered 0, 1, 2 after a reorder keep those numbers under their ids.
    /// </summary>
    public void UpdateNumbersIns (List<ProcessDm> processes)
    {
        initWrite();
        string query = "update processes set number = :number where id = :id";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        foreach (ProcessDm process in processes) {
            parameters [":number"] = process.GetNumber ();
            parameters [":id"] = process.GetId ();
            sqlDB.ExecuteNonQueryExt (query, parameters);
        }
        finishWrite();
    }

    /// <summary>
    /// Removes this action, its children and their children (IFs nest two levels at most).
    /// </summary>
    public void Delete ()
    {
        initWrite();
        string query = "delete from processes where id = :id or parent_process_id = :id";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":id"] = id;
        // Grandchildren go first: these are rows whose parent is a child of this action. This must
        // run while the children still exist, so that the subquery can find them.
        sqlDB.ExecuteNonQueryExt ("delete from processes where parent_process_id in (select id from processes where parent_process_id = :id)", parameters);
        // Then the action itself and its direct children go in one statement, with the same :id
        // bound in both places.
        sqlDB.ExecuteNonQueryExt (query, parameters);
        finishWrite();
    }

    /// <summary>
    /// Removes every action whose scene_id matches, whatever its nesting.
    /// </summary>
    public void DeleteFromSceneIns (int sceneId)
    {
        initWrite();
        string query = "delete from processes where scene_id = :sceneId";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":sceneId"] = sceneId;
        sqlDB.ExecuteNonQueryExt (query, parameters);
        finishWrite();
    }

    /// <summary>
    /// Removes every action whose item_id matches, including nested ones, since parent links are
    /// not consulted.
    /// </summary>
    public void DeleteFromItemIns (int itemId)
    {
        initWrite();
        string query = "delete from processes where item_id = :itemId";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":itemId"] = itemId;
        sqlDB.ExecuteNonQueryExt (query, parameters);
        finishWrite();
    }

    /// <summary>
    /// Removes every action whose item_state_id matches, including nested ones.
    /// </summary>
    public void DeleteFromItemStateIns (int itemStateId)
    {
        initWrite();
        string query = "delete from processes where item_state_id = :itemStateId";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":itemStateId"] = itemStateId;
        sqlDB.ExecuteNonQueryExt (query, parameters);
        finishWrite();
    }

    /// <summary>
    /// Removes every action of the event, roots and children alike, in a single statement.
    /// </summary>
    public void DeleteFromEventIns (int eventId)
    {
        initWrite();
        string query = "delete from processes where event_id = :eventId";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":eventId"] = eventId;
        sqlDB.ExecuteNonQueryExt (query, parameters);
        finishWrite();
    }
}
