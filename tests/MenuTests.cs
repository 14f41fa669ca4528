/*
 * Drives the title's game list and each game's menu: opening, deleting, renaming, test play,
 * upload, publish toggle, sample reset, JSON export and share. Upload tests give the Session the
 * URL of a local Server, then read back the public_id and flags from the database, the files the
 * server stored under the session's data folder, and the server's api/games listing. Failure tests
 * point the session at an address where no server answers. ClearSample1 plays sample 1 to its end,
 * because upload is refused until the test play has been cleared.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// The upload failure message, matched both on the first failure and on a repeated try.
    /// </summary>
    const string Failed = "アップロードに失敗しました。時間をおいて再アップロードしてください。";

    /// <summary>Title → Make → the menu of the game in the list's cell.</summary>
    static string OpenMenu(Session s, int cell) => s.Run("OnClickMakeButton", "tap ScrollViewContent/" + cell);

    /// <summary>In sample 1's menu: a test play through to the end scene's clear screen, then back to the menu.</summary>
    static string ClearSample1(Session s)
    {
        // A fixed route of moves, taps and one item use that reaches sample 1's end scene. The
        // screen is kept before leaving, so callers can find the clear screen in it.
        var screen = s.Run("OnClickTestPlay", "OnClickRightButton", "mouse 540 384", "OnClickBackground", "OnClickBackground",
            "OnClickLeftButton", "OnClickItem 0", "mouse 540 960", "OnClickBackground", "OnClickBackground", "OnClickBackground");
        // Back from play asks for confirmation; OK returns to the menu.
        s.Run("OnClickBackButton", "MessageDialog.OnClickOk");
        return screen;
    }

    /// <summary>
    /// Reads the first column of the first row as a string, or null when the value is null.
    /// </summary>
    static string Value(Session s, string sql) => s.Query(sql)[0].Values.First()?.ToString();

    /// <summary>
    /// A blocking GET of the server's published list.
    /// </summary>
    static string PublishedGames(Server server) => new HttpClient().GetStringAsync(server.Url + "api/games").Result;

    [Fact]
    public void J7_OpenGameMenuFromTheList()
    {
        using var s = new Session();
        s.MakeGame("ゲームA");
        // Cell 2 is the made game; a made game's menu has Upload and no Reset, and a sample's menu
        // has the reverse.
        var screen = s.Run("OnClickBack", "tap ScrollViewContent/2");
        Assert.Contains("TitleText \"ゲームA\"", screen);
        Assert.Contains("UploadButton", screen);
        Assert.DoesNotContain("ResetButton", screen);
        screen = s.Run("OnClickBack", "tap ScrollViewContent/1");
        Assert.Contains("TitleText \"サンプル2 ランプと箱の部屋\"", screen);
        Assert.Contains("ResetButton", screen);
        Assert.DoesNotContain("UploadButton", screen);
    }

    [Fact]
    public void J8_DeleteGameByLongPress_SamplesStay()
    {
        using var s = new Session();
        s.MakeGame("ゲームA");
        // A hold on the made game asks to delete it, naming it.
        var screen = s.Run("OnClickBack", "hold ScrollViewContent/2");
        Assert.Contains("\"ゲームA\\n削除しますか？\"", screen);
        screen = s.Run("DeleteDialog.OnClickOk");
        Assert.DoesNotContain("\"ゲームA\"", screen);
        // Deletion sets deleted_at and keeps the row.
        Assert.NotNull(s.Query("select deleted_at from games where name = 'ゲームA'")[0]["deleted_at"]);
        // The same hold and OK on sample 1 leave it in the list, so only the two samples stay
        // undeleted.
        screen = s.Run("hold ScrollViewContent/0", "DeleteDialog.OnClickOk");
        Assert.Contains("\"サンプル1 はじめての脱出\"", screen);
        Assert.Equal(2, s.Query("select * from games where deleted_at is null").Rows.Count);
    }

    [Fact]
    public void J9_RenameGame_EmptyKeepsTheName()
    {
        using var s = new Session();
        s.MakeGame("ゲームA");
        Assert.Contains("InputField input \"ゲームA\"", s.Run("OnClickEditGameName"));
        s.Run("set InputDialog/InputField ゲームB", "InputDialog.OnClickOk");
        // An empty input keeps the name set before, ゲームB.
        var screen = s.Run("OnClickEditGameName", "set InputDialog/InputField \"\"", "InputDialog.OnClickOk");
        Assert.Contains("TitleText \"ゲームB\"", screen);
        Assert.Equal("ゲームB", Value(s, "select name from games where id = 3"));
    }

    [Fact]
    public void J10_TestPlayToTheEnd()
    {
        using var s = new Session();
        OpenMenu(s, 0);
        var screen = ClearSample1(s);
        // Searching from the GamePlay header onward finds ClearArea in the play screen only.
        Assert.Contains("ClearArea", screen.Substring(screen.IndexOf("[Scenes/Play/GamePlay]")));
        Assert.DoesNotContain("[Scenes/Play/GamePlay]", s.Screen);
        Assert.Equal("1", Value(s, "select clear_flag from games where id = 1"));
    }

    [Fact]
    public void J11_Upload_RefusedUntilCleared_AsksTheNameOnce()
    {
        using var server = new Server();
        using var s = new Session(server.Url);
        OpenMenu(s, 0);
        // Before the test play is cleared, upload is refused.
        Assert.Contains("\"テストプレイをクリアしてください。\"", s.Run("OnClickUpload"));
        s.Run("OkDialog.OnClickOk");
        ClearSample1(s);
        // The first upload asks for the creator name.
        Assert.Contains("作成者名を入力してください。", s.Run("OnClickUpload"));
        var screen = s.Run("set InputDialog/InputField たろう", "InputDialog.OnClickOk");
        Assert.Contains("PublicText \"公開\"", screen);
        // The leading space and newline match the dialog as its own line in the screen dump, so
        // this checks that the dialog closed.
        Assert.DoesNotContain(" UploadDialog\n", screen);
        string id = Value(s, "select public_id from games where id = 1");
        Assert.Equal("1", Value(s, "select public_flag from games where id = 1"));
        // The server's stored copy for the game sits under the session's data folder, in a folder
        // named by the public id.
        var storage = Path.Combine(s.Data, "storage", id);
        Assert.Contains("\"gameName\":\"サンプル1 はじめての脱出\"", File.ReadAllText(Path.Combine(storage, "game.json")));
        foreach (var image in new[] { "room.png", "shelf.png", "outside.png", "key.png" })
            Assert.True(File.Exists(Path.Combine(storage, "prodimages", image)), image);
        var games = PublishedGames(server);
        // The listing joins the game name and creator with "<sbsep>" and gives the cover image as
        // "1/room.png".
        Assert.Contains($"\"gameId\":\"{id}\",\"gameName\":\"サンプル1 はじめての脱出<sbsep>たろう\",\"image\":\"1/room.png\"", games);
        Assert.Contains("prodimages/room.png", games);
        Assert.Contains("UploadProgress \"100%\"", screen);
        // A second upload keeps the entry and does not ask the name again; the force upload skips the clear check.
        Assert.DoesNotContain(" InputDialog\n", s.Run("OnClickUpload"));
        Assert.Equal(id, Value(s, "select public_id from games where id = 1"));
        // Sample 2's force upload skips the clear check and reuses the creator name given before.
        screen = s.Run("OnClickBack", "tap ScrollViewContent/1", "OnClickForceUpload");
        Assert.DoesNotContain(" InputDialog\n", screen);
        Assert.Contains("PublicText \"公開\"", screen);
        games = PublishedGames(server);
        Assert.Contains("サンプル2 ランプと箱の部屋<sbsep>たろう", games);
        // Splitting on "gameId" and subtracting one counts the entries, here sample 1 and sample
        // 2.
        Assert.Equal(2, games.Split("\"gameId\"").Length - 1);
    }

    [Fact]
    public void J11_Upload_WithoutServerShowsTheError()
    {
        // Port 9 on the loopback address, where the test expects nothing to answer.
        using var s = new Session("http://127.0.0.1:9/");
        OpenMenu(s, 0);
        var screen = s.Run("OnClickForceUpload", "set InputDialog/InputField たろう", "InputDialog.OnClickOk");
        Assert.Contains(Failed, screen);
        Assert.DoesNotContain(" UploadDialog\n", screen);
        Assert.Contains(Failed, s.Run("OkDialog.OnClickOk", "OnClickForceUpload"));
        // A failed upload leaves public_id empty.
        Assert.Equal("", Value(s, "select public_id from games where id = 1"));
    }

    [Fact]
    public void J12_SwitchPublicAndPrivate()
    {
        using var server = new Server();
        using var s = new Session(server.Url);
        OpenMenu(s, 0);
        // The publish toggle is refused before the first upload.
        Assert.Contains("\"はじめにゲームを公開してください。\"", s.Run("OnClickPublished"));
        s.Run("OkDialog.OnClickOk", "OnClickForceUpload", "set InputDialog/InputField たろう", "InputDialog.OnClickOk");
        Assert.Contains("\"公開状態を変更しますか？\"", s.Run("OnClickPublished"));
        // Turning the game private sets public_flag to 0 and empties the server listing.
        Assert.Contains("PublicText \"未公開\"", s.Run("ResetConfirmDialog.OnClickOk"));
        Assert.Equal("0", Value(s, "select public_flag from games where id = 1"));
        Assert.Equal("{\"games\":[]}", PublishedGames(server));
        Assert.Contains("PublicText \"公開\"", s.Run("OnClickPublished", "ResetConfirmDialog.OnClickOk"));
        Assert.Contains("<sbsep>たろう", PublishedGames(server));
        // The server out of reach: the error shows, the upload dialog closes and the flag stays.
        PersistentUtil.SetBaseUrl("http://127.0.0.1:1/");
        s.Run("OnClickPublished", "ResetConfirmDialog.OnClickOk");
        Assert.Contains("MessageText \"アップロードに失敗しました。", s.Screen);
        // Carriage returns are removed so the newline in the match lines up.
        Assert.DoesNotContain(" UploadDialog\n", s.Screen.Replace("\r", ""));
        Assert.Contains("PublicText \"公開\"", s.Screen);
    }

    [Fact]
    public void J13_ResetSampleFromItsBundle()
    {
        using var s = new Session();
        OpenMenu(s, 0);
        // Renames sample 1 and adds a fourth scene, so the reset has something to undo.
        s.Run("OnClickEditGameName", "set InputDialog/InputField 別名", "InputDialog.OnClickOk",
            "OnClickScene", "OnClickCreateScene");
        Assert.Equal("4", Value(s, "select count(*) from scenes where game_id = 1"));
        var screen = s.Run("OnClickBackButton", "OnClickBackButton", "OnClickReset");
        Assert.Contains("\"サンプルゲームをリセットしますか？\"", screen);
        screen = s.Run("ResetConfirmDialog.OnClickOk");
        Assert.Contains("\"リセットしました。\"", screen);
        Assert.Contains("TitleText \"サンプル1 はじめての脱出\"", screen);
        Assert.Equal("3", Value(s, "select count(*) from scenes where game_id = 1"));
        Assert.Equal("サンプル1 はじめての脱出", Value(s, "select name from games where id = 1"));
    }

    [Fact]
    public void J14_ExportJson()
    {
        using var s = new Session();
        OpenMenu(s, 0);
        s.Run("OnClickExportJson");
        // The export file is named after the game and written into the data folder.
        var json = File.ReadAllText(Path.Combine(s.Data, "サンプル1 はじめての脱出.json"));
        Assert.Contains("\"gameName\":\"サンプル1 はじめての脱出\"", json);
        Assert.Contains("\"backgroundImage\":\"1/room.png\"", json);
        // A game that cannot be exported (scene1 has no background) leaves the earlier export as it was.
        File.WriteAllText(Path.Combine(s.Data, "G14.json"), "old");
        s.Run("OnClickBack", "OnClickTitle");
        s.MakeGame("G14");
        s.Run("OnClickExportJson");
        Assert.Equal("old", File.ReadAllText(Path.Combine(s.Data, "G14.json")));
    }

    [Fact]
    public void J15_ShareLink_RefusedUntilUploadedAndPublic()
    {
        using var server = new Server();
        using var s = new Session(server.Url);
        OpenMenu(s, 0);
        Assert.Contains("\"ゲームをアップロードしてください。\"", s.Run("OnClickShareButton"));
        s.Run("OkDialog.OnClickOk", "OnClickForceUpload", "set InputDialog/InputField たろう", "InputDialog.OnClickOk");
        string id = Value(s, "select public_id from games where id = 1");
        var screen = s.Run("OnClickShareButton");
        // Takes the "open url: " line up to its newline.
        var url = screen.Substring(screen.IndexOf("open url: ")).Split('\n')[0].Trim();
        Assert.StartsWith("open url: https://twitter.com/intent/tweet?text=", url);
        // The decoded text is the game name, the server's game page for the public id and a fixed
        // tag.
        Assert.Equal($"サンプル1 はじめての脱出 {server.Url}game/{id} #脱出ゲームメーカー", WebUtility.UrlDecode(url.Substring(url.IndexOf("text=") + 5)));
        // After the game is made private, sharing is refused with a different message.
        Assert.Contains("\"ゲームを公開してください。\"", s.Run("OnClickPublished", "ResetConfirmDialog.OnClickOk", "OnClickShareButton"));
    }

    [Fact]
    public void J16_BackToTheMenuAfterAnEditDropsTheClearFlag()
    {
        using var s = new Session();
        OpenMenu(s, 0);
        ClearSample1(s);
        // Opening and leaving the scene list without changes keeps clear_flag at 1; creating a
        // scene drops it to 0 on the way back.
        s.Run("OnClickScene", "OnClickBackButton");
        Assert.Equal("1", Value(s, "select clear_flag from games where id = 1"));
        s.Run("OnClickScene", "OnClickCreateScene", "OnClickBackButton", "OnClickBackButton");
        Assert.Contains("[Scenes/Make/Menu]", s.Screen);
        Assert.Equal("0", Value(s, "select clear_flag from games where id = 1"));
    }
}
