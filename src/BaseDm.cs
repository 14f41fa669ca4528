/// <summary>
/// Opens a SQLite database on a fixed file for reads, or for writes inside a transaction that the
/// matching finish call commits. Every init call replaces the shared sqlDB reference and every
/// finish call clears it, so calls must come in init and finish pairs.
/// </summary>
public class BaseDm
{
    // 参照用のデータベースをオープン
    protected void initRead()
    {
        sqlDB = new SqliteDatabase("escape_game_maker_prod.db");
    }

    // 参照用データベースをクローズ
    protected void finishRead()
    {
        sqlDB = null;
    }

    // 更新用
    // 更新用データベースをオープン
    // トランザクションを開始
    protected void initWrite()
    {
        sqlDB = new SqliteDatabase("escape_game_maker_prod.db");
        sqlDB.TransactionStart();
    }

    // トランザクションをコミット
    protected void finishWrite()
    {
        sqlDB.TransactionCommit();
        sqlDB = null;
    }

    // DBマネージャオブジェクトは派生クラスで実装すること
    protected SqliteDatabase sqlDB;
}
