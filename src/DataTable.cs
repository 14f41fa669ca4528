/*
 * A minimal in-memory table: Columns holds the ordered column names, and AddRow turns a value
 * array into a DataRow keyed by them.
 */
using System;
using System.Collections.Generic;


////////////////////////////////////////////
/// ゲーム - データベース - テーブル
/// Date 2020/06/07
/// LastUpdate 2020/06/07
///////////////////////////////////////////

public class DataTable
{
    public DataTable()
    {
        Columns = new List<string>();
        Rows = new List<DataRow>();
    }

    public List<string> Columns { get; set; }

    public List<DataRow> Rows { get; set; }

    public DataRow this[int row]
    {
        get
        {
            return Rows[row];
        }
    }

    public void AddRow(object[] values)
    {
        // Values are matched to columns by position, so the counts must agree; e.g. columns
        // id,name with values 1,"a" give the row {id:1, name:"a"}.
        if (values.Length != Columns.Count)
        {
            throw new IndexOutOfRangeException("The number of values in the row must match the number of column");
        }

        DataRow dataRow = new DataRow();
        for (int n = 0; n < values.Length; n++)
        {
            dataRow[Columns[n]] = values[n];
        }
        Rows.Add(dataRow);
    }
}
