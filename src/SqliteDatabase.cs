using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using UnityEngine;


////////////////////////////////////////////
/// ゲーム - データベース - 接続
/// Date 2020/06/07
/// LastUpdate 2020/06/07
///////////////////////////////////////////

public class SqliteDatabase
{
    private string connectionString;

    // TransactionStartからTransactionCommitまで共有する接続
    private SqliteConnection connection;
    private SqliteTransaction transaction;

    /// <summary>
    /// The file is persistentDataPath/dbName. When it is missing it is made by running
    /// StreamingAssets/dbName with ".sql" in place of ".db". Pooling is off, so a closed connection
    /// releases the file.
    /// </summary>
    public SqliteDatabase(string dbName)
    {
        string path = Application.persistentDataPath + "/" + dbName;
        connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            string script = File.ReadAllText(Application.streamingAssetsPath + "/" + Path.ChangeExtension(dbName, ".sql"));
            using (SqliteConnection conn = Open())
            {
                Run(conn, null, script, null, false);
            }
        }
    }

    /// <summary>
    /// Runs on a connection of its own, opened and closed here.
    /// </summary>
    public DataTable ExecuteQuery(string query, Dictionary<string, object> parameters = null)
    {
        using (SqliteConnection conn = Open())
        {
            return (DataTable)Run(conn, null, query, parameters, true);
        }
    }

    /// <summary>
    /// Runs inside the transaction of TransactionStart.
    /// </summary>
    public DataTable ExecuteQueryExt(string query, Dictionary<string, object> parameters = null)
    {
        return (DataTable)Run(connection, transaction, query, parameters, true);
    }

    /// <summary>
    /// Runs inside the transaction of TransactionStart and returns the number of rows changed.
    /// </summary>
    public int ExecuteNonQueryExt(string query, Dictionary<string, object> parameters)
    {
        return (int)Run(connection, transaction, query, parameters, false);
    }

    public void TransactionStart()
    {
        connection = Open();
        transaction = connection.BeginTransaction();
    }

    public void TransactionCommit()
    {
        transaction.Commit();
        Close();
    }

    private SqliteConnection Open()
    {
        SqliteConnection conn = new SqliteConnection(connectionString);
        conn.Open();
        return conn;
    }

    private void Close()
    {
        transaction.Dispose();
        connection.Dispose();
        transaction = null;
        connection = null;
    }

    /// <summary>
    /// Binds each ":name" key, then reads every row into a DataTable or returns the changed row
    /// count. INTEGER comes back as int, REAL as double, TEXT as string and NULL as null. On an
    /// error an open transaction is rolled back and closed.
    /// </summary>
    private object Run(SqliteConnection conn, SqliteTransaction tran, string query, Dictionary<string, object> parameters, bool read)
    {
        try
        {
            using (SqliteCommand command = conn.CreateCommand())
            {
                command.CommandText = query;
                command.Transaction = tran;
                if (parameters != null)
                {
                    foreach (KeyValuePair<string, object> pair in parameters)
                    {
                        command.Parameters.AddWithValue(pair.Key, pair.Value ?? DBNull.Value);
                    }
                }
                if (!read)
                {
                    return command.ExecuteNonQuery();
                }

                DataTable table = new DataTable();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i));
                    }
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        for (int i = 0; i < values.Length; i++)
                        {
                            object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            values[i] = value is long ? (object)(int)(long)value : value;
                        }
                        table.AddRow(values);
                    }
                }
                return table;
            }
        }
        catch (Microsoft.Data.Sqlite.SqliteException e)
        {
            if (tran != null)
            {
                Close();
            }
            throw new SqliteException(e.Message);
        }
    }
}
