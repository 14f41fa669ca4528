/*
 * Maps rows of the events table to EventDm objects and back, and builds event DTOs for scenes and
 * item states. Static methods route through a lazily created shared instance whose instance
 * methods run each query between initRead and finishRead, or each change between initWrite and
 * finishWrite. Save inserts a row when the id is -1 and then reads the new key; otherwise it
 * updates the row. The DTO builders and the move-event helpers call ProcessDm to get each event's
 * process ids or first process value. CreateMoveEvent and GetMoveSceneId meet in that value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EventDm : BaseDm
{
	// 主キー
	private int id;

	// データベース項目
	private int sceneId;
	/// <summary>
	/// -1 is the constructor default, and it is what CreateMoveEvent stores for an event not tied
	/// to an item or item state.
	/// </summary>
	private int itemId;
	private int itemStateId;
	private EventType type;
	private float x;
	private float y;
	private float width;
	private float height;

	/// <summary>
	/// Only used to call the instance query methods; its own fields keep the constructor defaults
	/// and are never read.
	/// </summary>
	private static EventDm shared;

	// Classを初期化した時の処理
	public EventDm(
		int id = -1, int sceneId = -1, int itemId = -1, int itemStateId = -1, EventType type = EventType.NORMAL,
		float x = 0.0f, float y = 0.0f, float width = 0.0f, float height = 0.0f)
	{
		this.id = id;

		this.sceneId = sceneId;
		this.itemId = itemId;
		this.itemStateId = itemStateId;
		this.type = type;

		this.x = x;
		this.y = y;
		this.width = width;
		this.height = height;
	}

	// getter
	public int GetId()
	{
		return id;
	}

	public int GetSceneId()
	{
		return sceneId;
	}

	public int GetItemId()
	{
		return itemId;
	}

	public int GetItemStateId()
	{
		return itemStateId;
	}

	public EventType GetEventType()
	{
		return type;
	}

	public void SetX(float x)
	{
		this.x = x;
	}

	public float GetX()
	{
		return this.x;
	}

	public void SetY(float y)
	{
		this.y = y;
	}

	public float GetY()
	{
		return this.y;
	}

	public void SetWidth(float width)
	{
		this.width = width;
	}

	public float GetWidth()
	{
		return this.width;
	}

	public void SetHeight(float height)
	{
		this.height = height;
	}

	public float GetHeight()
	{
		return this.height;
	}

	// Methods

	public Rect GetRect()
	{
		// Built straight from the stored fields, so x=10, y=20, width=30, height=40 gives a rect
		// at (10, 20) of size 30 by 40.
		return new Rect(x, y, width, height);
	}

	/// <summary>
	/// Created on the first call and returned again on every later call.
	/// </summary>
	public static EventDm GetShared()
	{
		if (shared == null)
		{
			shared = new EventDm(-1, -1, -1, -1, EventType.NORMAL, 0.0f, 0.0f, 0.0f, 0.0f);
		}
		return shared;
	}

	/// <summary>
	/// Returns -1 when the scene has no event of this type. Otherwise it parses the first process
	/// value of the first such event as a scene id. CreateMoveEvent stores toSceneId.ToString(), so
	/// a stored "7" yields 7. A non-numeric value makes int.Parse throw, and so does an event with
	/// no processes, through the list index.
	/// </summary>
	public static int GetMoveSceneId(int sceneId, EventType type)
	{
		EventDm effect = EventDm.GetEventByType(sceneId, type);
		if (effect == null)
		{
			return -1;
		}

		List<ProcessDm> processes = ProcessDm.GetProcesses(effect.GetId());
		return int.Parse(processes[0].GetValue());
	}

	/// <summary>
	/// Expects the scene to have a START event. With none, GetEventByType returns null and
	/// ev.GetId() throws.
	/// </summary>
	public static EventDto CreateStartEventDto(int sceneId)
	{
		EventDm ev = EventDm.GetEventByType(sceneId, EventType.START);
		int[] processIds = ProcessDm.GetIds(ev.GetId());
		// The start event has no click area, so the DTO gets a null rect and only the process ids.
		return new EventDto(null, processIds);
	}

	/// <summary>
	/// Turns each NORMAL event of the scene into a DTO holding its area and its process ids. A
	/// scene with no such events gives an empty array.
	/// </summary>
	public static EventDto[] CreateClickEventDtos(int sceneId)
	{
		List<EventDm> clickAreas = EventDm.GetEventsByType(sceneId, EventType.NORMAL);
		List<EventDto> EventDtos = new List<EventDto>();
		foreach (EventDm clickArea in clickAreas)
		{
			RectDto rectDto = new RectDto(clickArea.GetX(), clickArea.GetY(), clickArea.GetWidth(), clickArea.GetHeight());
			// Runs one ProcessDm query per event, after this event query's finishRead.
			EventDto EventDto = new EventDto(rectDto, ProcessDm.GetIds(clickArea.GetId()));
			EventDtos.Add(EventDto);
		}
		return EventDtos.ToArray();
	}

	/// <summary>
	/// Same shape as CreateClickEventDtos, but selected by item state, whatever the event type.
	/// </summary>
	public static EventDto[] CreateItemStateEventDtos(int itemStateId)
	{
		List<EventDm> events = GetEventsByItemState(itemStateId);
		List<EventDto> EventDtos = new List<EventDto>();
		foreach (EventDm ev in events)
		{
			RectDto rectDto = new RectDto(ev.GetX(), ev.GetY(), ev.GetWidth(), ev.GetHeight());
			EventDto EventDto = new EventDto(rectDto, ProcessDm.GetIds(ev.GetId()));
			EventDtos.Add(EventDto);
		}
		return EventDtos.ToArray();
	}

	/// <summary>
	/// Creates an event with a zero-size area and a MOVE process whose value is the target scene id
	/// as text. GetMoveSceneId later parses that value.
	/// </summary>
	public static EventDm CreateMoveEvent(int gameId, int fromSceneId, int toSceneId, EventType type)
	{
		EventDm Event = new EventDm(-1, fromSceneId, -1, -1, type, 0, 0, 0, 0);

		// Save must run first: it replaces the -1 id with the inserted key, and the process below
		// records Event.GetId().
		Event.Save();

		ProcessDm process = new ProcessDm(-1, gameId, fromSceneId, -1, -1, Event.GetId(), -1, Process.MOVE, toSceneId.ToString(), -1);
		process.Save();

        // 設定変更フラグを立てる
        Global.changeFlag = true;

        // The returned event already carries its database id.
        return Event;
	}

	// TypeからEffectを取得
	public static EventDm GetEventByType(int sceneId, EventType type)
	{
		// The query has no ORDER BY, so "first" is whichever row the database returns first.
		List<EventDm> events = EventDm.GetEventsByType(sceneId, type);
		if (events.Count == 0)
		{
			return null;
		}
		else
		{
			return events[0];
		}
	}

	public static List<EventDm> GetEventsByType(int sceneId, EventType type)
	{
		EventDm ev = EventDm.GetShared();
		return ev.GetEventsByTypeIns(sceneId, type);
	}

	public static EventDm GetStartEvent(int sceneId)
	{
		EventDm ev = EventDm.GetShared();
		return ev.GetStartEventIns(sceneId);
	}

	public static EventDm GetEvent(int id)
	{
		EventDm ev = EventDm.GetShared();
		return ev.GetEventIns(id);
	}

	public static void DeleteFromScene(int sceneId)
	{
		EventDm ev = EventDm.GetShared();
		ev.DeleteFromSceneIns(sceneId);
	}

	public static void DeleteFromItem(int itemId)
	{
		EventDm ev = EventDm.GetShared();
		ev.DeleteFromItemIns(itemId);
	}

	public static void DeleteFromItemState(int itemStateId)
	{
		EventDm ev = EventDm.GetShared();
		ev.DeleteFromItemStateIns(itemStateId);
	}

	public static List<EventDm> GetEventsByItemState(int itemStateId)
	{
		EventDm ev = EventDm.GetShared();
		return ev.GetEventsByItemStateIns(itemStateId);
	}

	/// <summary>
	/// The type is compared as its int value, the same form Save writes.
	/// </summary>
	public List<EventDm> GetEventsByTypeIns(int sceneId, EventType type)
	{
		List<EventDm> events = new List<EventDm>();

		initRead();
		string sql = "select * from events where scene_id = :sceneId and type = :type";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":sceneId"] = sceneId;
		dict[":type"] = (int)type;
		DataTable tbl = sqlDB.ExecuteQuery(sql, dict);
		foreach (DataRow row in tbl.Rows)
		{
			// Save writes coordinates as double, so reads convert them back to float with
			// Convert.ToSingle.
			EventDm ev = new EventDm(
				(int)row["id"],
				(int)row["scene_id"],
				(int)row["item_id"],
				(int)row["item_state_id"],
				(EventType)row["type"],
				Convert.ToSingle(row["x"]),
				Convert.ToSingle(row["y"]),
				Convert.ToSingle(row["width"]),
				Convert.ToSingle(row["height"])
			);
			events.Add(ev);
		}
		finishRead();

		return events;
	}

	/// <summary>
	/// Returns null when no row has this id.
	/// </summary>
	public EventDm GetEventIns(int id)
	{
		EventDm ev = null;

		initRead();
		string sql = "select * from events where id = :id";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":id"] = id;
		DataTable tbl = sqlDB.ExecuteQuery(sql, dict);
		if (tbl.Rows.Count > 0)
		{

			DataRow row = tbl.Rows[0];
			ev = new EventDm(
				(int)row["id"],
				(int)row["scene_id"],
				(int)row["item_id"],
				(int)row["item_state_id"],
				(EventType)row["type"],
				Convert.ToSingle(row["x"]),
				Convert.ToSingle(row["y"]),
				Convert.ToSingle(row["width"]),
				Convert.ToSingle(row["height"])
			);

		}

		finishRead();

		return ev;
	}

	/// <summary>
	/// Goes through the static GetEventsByType, so the query uses the shared instance's sqlDB, not
	/// this one's.
	/// </summary>
	public EventDm GetStartEventIns(int sceneId)
	{
		List<EventDm> events = GetEventsByType(sceneId, EventType.START);
		if (events.Count == 0)
		{
			return null;
		}
		return events[0];
	}

	public List<EventDm> GetEventsByItemStateIns(int itemStateId)
	{
		List<EventDm> events = new List<EventDm>();

		initRead();
		string sql = "select * from events where item_state_id = :itemStateId";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":itemStateId"] = itemStateId;
		DataTable tbl = sqlDB.ExecuteQuery(sql, dict);
		foreach (DataRow row in tbl.Rows)
		{
			EventDm ev = new EventDm(
				(int)row["id"],
				(int)row["scene_id"],
				(int)row["item_id"],
				(int)row["item_state_id"],
				(EventType)row["type"],
				Convert.ToSingle(row["x"]),
				Convert.ToSingle(row["y"]),
				Convert.ToSingle(row["width"]),
				Convert.ToSingle(row["height"])
			);
			events.Add(ev);
		}
		finishRead();

		return events;
	}

	/// <summary>
	/// Runs the insert or the update inside one transaction opened by initWrite and committed by
	/// finishWrite.
	/// </summary>
	public void Save()
	{
		initWrite();

		if (this.id == -1)
		{
			string sql = @"
                    insert into events (
                        scene_id,
                        item_id,
                        item_state_id,
                        type,
                        x,
                        y,
                        width,
                        height
                    ) values (
                        :sceneId,
                        :itemId,
                        :itemStateId,
                        :type,
                        :x,
                        :y,
                        :width,
                        :height
                    )
                ";
			Dictionary<string, object> dict = new Dictionary<string, object>();
			dict[":sceneId"] = this.sceneId;
			dict[":itemId"] = this.itemId;
			dict[":itemStateId"] = this.itemStateId;
			dict[":type"] = (int)this.type;
			dict[":x"] = (double)this.x;
			dict[":y"] = (double)this.y;
			dict[":width"] = (double)this.width;
			dict[":height"] = (double)this.height;
			sqlDB.ExecuteNonQueryExt(sql, dict);

			// 追加したデータのkeyを取得
			sql = "select last_insert_rowid() id";
			DataTable tbl = sqlDB.ExecuteQueryExt(sql, null);
			DataRow row = tbl.Rows[0];
			// Storing the new key means a second Save on this object updates the row instead of
			// inserting a duplicate.
			this.id = (int)row["id"];
		}
		else
		{
			string sql = @"
                update
                    events
                set
                    scene_id = :sceneId,
                    item_id = :itemId,
                    item_state_id = :itemStateId,
                    type = :type,
                    x = :x,
                    y = :y,
                    width = :width,
                    height = :height
                where
                    id = :id
            ";
			Dictionary<string, object> dict = new Dictionary<string, object>();
			dict[":sceneId"] = this.sceneId;
			dict[":itemId"] = this.itemId;
			dict[":itemStateId"] = this.itemStateId;
			dict[":type"] = (int)this.type;
			dict[":x"] = (double)this.x;
			dict[":y"] = (double)this.y;
			dict[":width"] = (double)this.width;
			dict[":height"] = (double)this.height;

			dict[":id"] = this.id;
			sqlDB.ExecuteNonQueryExt(sql, dict);
		}

		finishWrite();
	}

	/// <summary>
	/// The event row is deleted and committed first; the processes linked to it are then removed by
	/// ProcessDm in a separate step.
	/// </summary>
	public void Delete()
	{
		initWrite();

		string sql = "delete from events where id = :id";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":id"] = id;
		sqlDB.ExecuteNonQueryExt(sql, dict);

		finishWrite();

		// 紐づくプロセスも削除する
		ProcessDm.DeleteFromEvent(this.id);
	}

	/// <summary>
	/// Removes every event of the scene in one transaction. Unlike Delete, it does not call
	/// ProcessDm.
	/// </summary>
	public void DeleteFromSceneIns(int sceneId)
	{
		initWrite();

		string sql = "delete from events where scene_id = :sceneId";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":sceneId"] = sceneId;
		sqlDB.ExecuteNonQueryExt(sql, dict);

		finishWrite();
	}

	/// <summary>
	/// Removes every event whose item_id matches, in one transaction.
	/// </summary>
	public void DeleteFromItemIns(int itemId)
	{
		initWrite();

		string sql = "delete from events where item_id = :itemId";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":itemId"] = itemId;
		sqlDB.ExecuteNonQueryExt(sql, dict);

		finishWrite();
	}

	/// <summary>
	/// Removes every event whose item_state_id matches, in one transaction.
	/// </summary>
	public void DeleteFromItemStateIns(int itemStateId)
	{
		initWrite();

		string sql = "delete from events where item_state_id = :itemStateId";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":itemStateId"] = itemStateId;
		sqlDB.ExecuteNonQueryExt(sql, dict);

		finishWrite();
	}
}
