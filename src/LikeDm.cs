/*
 * Records string ids in the likes table and checks whether a given id is already there. The static
 * SaveId and ExistsId go through a lazily created shared instance, whose methods each run a single
 * insert or select between the inherited write or read bracket calls.
 */
using System.Collections.Generic;
using System.Data;

public class LikeDm : BaseDm
{
    private string id;
    private static LikeDm shared;

    public LikeDm ()
    {
    }

    public static LikeDm GetShared ()
    {
        if (shared == null) {
            shared = new LikeDm ();
        }
        return shared;
    }

    public static void SaveId (string id)
    {
        LikeDm shared = GetShared ();
        shared.SaveIdIns (id);
    }

    public static bool ExistsId (string id)
    {
        LikeDm shared = GetShared ();
        return shared.ExistsIdIns (id);
    }

    public void SaveIdIns (string id)
    {
        initWrite();
        string query = "insert into likes (id) values (:id)";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":id"] = id;
        sqlDB.ExecuteNonQueryExt (query, parameters);
        finishWrite();
    }

    public bool ExistsIdIns (string id)
    {
        initRead();
        string query = "select id from likes where id = :id";
        Dictionary<string, object> parameters = new Dictionary<string, object> ();
        parameters [":id"] = id;
        DataTable table = sqlDB.ExecuteQuery (query, parameters);
        // Counts the returned rows, so any matching row yields true and none yields false.
        bool exists = table.Rows.Count > 0;
        finishRead();
        return exists;
    }
}
