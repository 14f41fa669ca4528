/*
 * Walks through the title screen's entries: starting a session, importing the samples through
 * Make, opening the play and settings lists, playing a published game from a link, and creating a
 * game by name. Checks read the screen text each command returns, files under the session's data
 * folder, and the games, scenes, events and images tables.
 */
using System.IO;
using Xunit;

public class TitleTests
{
    [Fact]
    public void J1_StartOpensTheTitleScreen()
    {
        using var s = new Session();
        Assert.StartsWith("[Scenes/Title]", s.Screen);
    }

    [Fact]
    public void J2_Make_ImportsTheSamplesOnceThenOpensTheGameList()
    {
        using var s = new Session();
        var screen = s.Run("OnClickMakeButton");
        // The import reports full progress before the game list opens.
        Assert.Contains("ProgressSlider slider 1", screen);
        Assert.Contains("[Scenes/Make/GameList]", screen);
        Assert.Contains("\"サンプル1 はじめての脱出\"", screen);
        Assert.Contains("\"サンプル2 ランプと箱の部屋\"", screen);
        // Sample images are copied into a folder per game id.
        Assert.True(File.Exists(Path.Combine(s.Data, "prodimages", "1", "room.png")));
        s.Run("OnClickTitle", "OnClickMakeButton");
        // A second Make imports nothing more.
        Assert.Equal(2, s.Query("select * from games").Rows.Count);
    }

    [Fact]
    public void J3_J4_PlayAndSettingsOpenTheirLists()
    {
        using var server = new Server();
        using var s = new Session(server.Url);
        Assert.Contains("[Scenes/Play/GameList]", s.Run("OnClickPlayButton"));
        s.Run("OnClickBackButton");
        Assert.Contains("[Scenes/Settings]", s.Run("OnClickSettingsButton"));
    }

    [Fact]
    public void J5_OpenUrlPlaysThePublishedGame()
    {
        using var server = new Server();
        using var s = new Session(server.Url);
        // Uploads game row 0, entering a creator name along the way, which gives the game a public
        // id.
        s.Run("OnClickMakeButton", "tap ScrollViewContent/0", "OnClickForceUpload",
            "set InputDialog/InputField たろう", "InputDialog.OnClickOk");
        string id = (string)s.Query("select public_id from games where id = 1")[0]["public_id"];
        // The link opens that id directly in the game play scene.
        var screen = s.Run("openurl escape://play?id=" + id);
        var play = screen.Substring(screen.IndexOf("[Scenes/Play/GamePlay]"));
        Assert.Contains("BackgroundImage sprite 90x160", play);
        Assert.Contains("RightButton", play);
    }

    [Fact]
    public void J6_CreateGameByName()
    {
        using var s = new Session();
        // Confirming with an empty name creates no game and opens no menu.
        s.Run("OnClickMakeButton", "OnClickCreateScene", "GameCreateDialog.OnClickOk");
        Assert.DoesNotContain("[Scenes/Make/Menu]", s.Screen);
        Assert.Equal(2, s.Query("select * from games").Rows.Count);
        s.MakeGame("ゲームA");
        Assert.Contains("[Scenes/Make/Menu]", s.Screen);
        Assert.Contains("TitleText \"ゲームA\"", s.Screen);
        var game = s.Query("select * from games where name = 'ゲームA'")[0];
        var scene = s.Query("select * from scenes where game_id = " + game["id"])[0];
        // A new game starts at its only scene, scene1, which has a single start event.
        Assert.Equal(game["start_scene_id"], scene["id"]);
        Assert.Equal("scene1", scene["name"]);
        Assert.Single(s.Query($"select * from events where scene_id = {scene["id"]} and type = {(int)EventType.START}").Rows);
        Assert.Equal(36, s.Query("select * from images where game_id = " + game["id"]).Rows.Count);
    }
}
