/*
 * Message-only exception whose type lets callers catch SQLite errors separately.
 */
using System;
using UnityEngine;

////////////////////////////////////////////
/// ゲーム - データベース - テーブル
/// Date 2020/06/07
/// LastUpdate 2020/06/07
///////////////////////////////////////////

public class SqliteException : System.Exception
{
    public SqliteException(string message) : base(message) { }
}
