/*
 * A string-keyed row whose indexer never throws: reading a missing column gives null, and writing
 * one adds it.
 */
using System.Collections.Generic;


////////////////////////////////////////////
/// ゲーム - データベース - テーブル行
/// Date 2020/06/07
/// LastUpdate 2020/06/07
///////////////////////////////////////////

public class DataRow : Dictionary<string, object>
{
    /// <summary>
    /// Only applies through a DataRow reference, because new hides the Dictionary indexer rather
    /// than overriding it.
    /// </summary>
    public new object this[string column]
    {
        get
        {
            if (ContainsKey(column))
            {
                return base[column];
            }
            return null;
        }
        set
        {
            if (ContainsKey(column))
            {
                base[column] = value;

            }
            else
            {
                base.Add(column, value);
            }
        }
    }
}
