/*
 * Maps rows of the flags table to FlagDm objects, builds flag DTOs for a game, and decides whether
 * a flag can be deleted. Static methods use a lazily created shared instance to run the instance
 * queries, each between initRead and finishRead or initWrite and finishWrite. Save inserts when
 * the id is -1 and then reads the new key; otherwise it updates. CheckDelete reads every process
 * of the flag's game through ProcessDm and parses the process values to find references to this
 * flag's id.
 */
using System;
using System.Collections.Generic;

public class FlagDm : BaseDm
{
	// 種類
	public const int FlagBool = 0;
	/// <summary>
	/// These are the values stored in the type column and passed to GetFlagsByType.
	/// </summary>
	public const int FlagNumber = 1;

	// 主キー
	private int id;

	// データベース項目
	private int gameId;
	private string name;
	private int type;

	/// <summary>
	/// Only a handle for calling instance queries; its fields stay at their defaults.
	/// </summary>
	private static FlagDm shared;

	// Classを初期化した時の処理
	public FlagDm(int id = -1, int gameId = -1, string name = "", int type = -1)
	{
		this.id = id;
		this.gameId = gameId;
		this.name = name;
		this.type = type;
	}

	// getter
	public int GetId()
	{
		return id;
	}

	public int GetGameId()
	{
		return gameId;
	}

	public void SetName(string value)
	{
		this.name = value;
	}

	public string GetName()
	{
		return name;
	}

	public void SetFlagType(int value)
	{
		this.type = value;
	}

	public int GetFlagType()
	{
		return this.type;
	}

	public static FlagDm GetShared()
	{
		if (shared == null)
		{
			shared = new FlagDm(-1, -1, string.Empty, -1);
		}
		return shared;
	}

	/// <summary>
	/// Copies id, name and type of each flag in the game into a DTO. A game without flags gives an
	/// empty array.
	/// </summary>
	public static FlagDto[] CreateFlagDtos(int gameId)
	{
		List<FlagDm> flags = GetFlags(gameId);
		List<FlagDto> FlagDtos = new List<FlagDto>();
		foreach (FlagDm flag in flags)
		{
			FlagDto FlagDto = new FlagDto(flag.GetId(), flag.GetName(), flag.GetFlagType());
			FlagDtos.Add(FlagDto);
		}
		return FlagDtos.ToArray();
	}

	public static List<FlagDm> GetFlags(int gameId)
	{
		FlagDm flag = GetShared();
		return flag.GetFlagsIns(gameId);
	}

	public static List<FlagDm> GetFlagsByType(int gameId, int type)
	{
		FlagDm flag = GetShared();
		return flag.GetFlagsByTypeIns(gameId, type);
	}

	public static FlagDm GetFlag(int id)
	{
		FlagDm flag = GetShared();
		return flag.GetFlagIns(id);
	}

	public static void DeleteFromGame(int gameId)
	{
		FlagDm flag = GetShared();
		flag.DeleteFromGameIns(gameId);
	}

	public List<FlagDm> GetFlagsIns(int gameId)
	{
		List<FlagDm> flags = new List<FlagDm>();

		initRead();
		string sql = "select * from flags where game_id = :gameId";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":gameId"] = gameId;
		DataTable tbl = sqlDB.ExecuteQuery(sql, dict);
		foreach (DataRow row in tbl.Rows)
		{
			FlagDm flag = new FlagDm((int)row["id"], (int)row["game_id"], (string)row["name"], (int)row["type"]);
			flags.Add(flag);
		}
		finishRead();

		return flags;
	}

	/// <summary>
	/// フラグ一覧を取得する。typeは0か1。0、1以外で渡された場合は常に空が返却される。
	/// </summary>
	public List<FlagDm> GetFlagsByTypeIns(int gameId, int type)
	{
		List<FlagDm> flags = new List<FlagDm>();

		initRead();
		string sql = "select * from flags where game_id = :gameId and type = :type";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":gameId"] = gameId;
		dict[":type"] = type;
		DataTable tbl = sqlDB.ExecuteQuery(sql, dict);
		foreach (DataRow row in tbl.Rows)
		{
			FlagDm flag = new FlagDm((int)row["id"], (int)row["game_id"], (string)row["name"], (int)row["type"]);
			flags.Add(flag);
		}
		finishRead();

		return flags;
	}

	/// <summary>
	/// フラグを取得する。idが不正の場合はnullが返却される。
	/// </summary>
	/// <returns>The flag.</returns>
	/// <param name="id">Identifier.</param>
	public FlagDm GetFlagIns(int id)
	{
		FlagDm flag = null;

		initRead();
		string sql = "select * from flags where id = :id";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":id"] = id;
		DataTable tbl = sqlDB.ExecuteQuery(sql, dict);
		// The loop breaks after the first row, so at most one FlagDm is built, and flag stays null
		// when no row matches.
		foreach (DataRow row in tbl.Rows)
		{
			flag = new FlagDm((int)row["id"], (int)row["game_id"], (string)row["name"], (int)row["type"]);
			break;
		}
		finishRead();

		return flag;
	}

	/// <summary>
	/// The insert or the update runs inside one transaction committed by finishWrite.
	/// </summary>
	public void Save()
	{
		initWrite();

		if (id == -1)
		{
			string sql = "insert into flags (game_id, name, type) values (:gameId, :name, :type)";
			Dictionary<string, object> dict = new Dictionary<string, object>();
			dict[":gameId"] = this.gameId;
			dict[":name"] = this.name;
			dict[":type"] = this.type;
			sqlDB.ExecuteNonQueryExt(sql, dict);

			// 追加したデータのkeyを取得
			sql = "select last_insert_rowid() id";
			// Read before finishWrite, right after the insert, so it returns the key of the row
			// just added.
			DataTable tbl = sqlDB.ExecuteQueryExt(sql, null);
			DataRow row = tbl.Rows[0];
			// Keeping the key makes the next Save an update instead of a second insert.
			this.id = (int)row["id"];
		}
		else
		{
			string sql = @"
            update
                flags
            set
                game_id = :gameId,
                name = :name,
                type = :type
            where
                id = :id
            ";
			Dictionary<string, object> dict = new Dictionary<string, object>();
			dict[":gameId"] = this.gameId;
			dict[":name"] = this.name;
			dict[":type"] = this.type;
			dict[":id"] = this.id;
			sqlDB.ExecuteNonQueryExt(sql, dict);
		}

		finishWrite();
	}

	/// <summary>
	/// Removes only the row and does not check references; CheckDelete is the separate check for
	/// that.
	/// </summary>
	public void Delete()
	{
		initWrite();

		string sql = "delete from flags where id = :id";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":id"] = id;
		sqlDB.ExecuteNonQueryExt(sql, dict);

		finishWrite();
	}

	/// <summary>
	/// 削除可能かを返却します。参照されていればfalse、参照されていなければtrueが返却されます。
	/// </summary>
	/// <returns><c>true</c> if this instance can delete ; otherwise, <c>false</c>.</returns>
	public bool CheckDelete()
	{

		// プロセスのtype
		// 0 = 場面の移動
		// 1 = 部品の表示・非表示
		// 2 = 部品のアイテムの表示
		// 3 = フラグの操作
		// 4 = フラグを条件とする
		// 5 = フラグに対する条件 ※①
		// 6 = 次へ
		// 7 = 200ms待つ ※①
		// 8 = 選択肢を出す ※①
		// 9 = 選択肢の選択肢 ※①
		// 10 = フラグを変数とする
		// 11 = 変数に対する条件 ※①

		List<ProcessDm> processes = ProcessDm.GetProcessesInGame(this.gameId);

		// Returns false at the first referencing process, so a match in any process of the game
		// stops the scan.
		foreach (ProcessDm process in processes)
		{
			int processType = process.GetProcessType();
			// フラグを仕様する処理をチェック
			if (processType == Process.FLAG || processType == Process.ADD_NUM || processType == Process.CLEAR_NUM)
			{
				// For these types the value starts with the flag id before a colon, for example
				// "5:1" points at flag 5.
				string[] values = process.GetValue().Split(':');
				// A value whose first part is not an integer makes int.Parse throw.
				if (int.Parse(values[0]) == this.id)
				{
					return false;
				}
			}
			// 条件に参照されているかチェック
			else if (processType == Process.IF_AND || processType == Process.IF_OR)
			{
				// The condition value is a space-separated list of tokens of the form
				// kind:id=value. For example, "flag:5=1 num:3=2" refers to flags 5 and 3.
				string[] values = process.GetValue().Split(' ');
				foreach (string value in values)
				{
					string[] key_values = value.Split(':');
					// Only flag and num tokens name a flag id; tokens of any other kind are
					// skipped.
					if (key_values[0] == "flag" || key_values[0] == "num")
					{
						// The text before '=' is the flag id. A flag or num token with no ':'
						// would make key_values[1] throw.
						string[] conditions = key_values[1].Split('=');
						if (int.Parse(conditions[0]) == this.id)
						{
							return false;
						}
					}
				}
			}
		}
		// Reached only when no process in the game refers to this flag.
		return true;
	}

	/// <summary>
	/// Removes every flag of the game in one transaction, without the reference check CheckDelete
	/// makes.
	/// </summary>
	public void DeleteFromGameIns(int gameId)
	{
		initWrite();

		string sql = "delete from flags where game_id = :gameId";
		Dictionary<string, object> dict = new Dictionary<string, object>();
		dict[":gameId"] = gameId;
		sqlDB.ExecuteNonQueryExt(sql, dict);

		finishWrite();
	}
}
