using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// Tests of the play scene, each driven step by step through a Session; published games go through
/// a local Server.
/// </summary>
public class PlayTests
{
    // Sample 1 from its first scene to the clear screen.
    static readonly string[] Walk1 = { "OnClickRightButton", "mouse 540 384", "OnClickBackground", "OnClickBackground",
        "OnClickLeftButton", "OnClickItem 0", "mouse 540 960", "OnClickBackground", "OnClickBackground", "OnClickBackground" };

    /// <summary>Force-uploads sample 1 as 太郎, back on the title; returns its public id.</summary>
    static string Upload(Session s)
    {
        s.Run("OnClickMakeButton", "tap ScrollViewContent/0", "OnClickForceUpload", "set InputDialog/InputField 太郎",
            "InputDialog.OnClickOk", "OnClickBack", "OnClickTitle");
        // Sample 1 is imported as game 1, so row 1 holds its public id once the upload is done.
        return (string)s.Query("select public_id from games where id = 1").Rows[0]["public_id"];
    }

    /// <summary>
    /// Cuts the dump from the play scene's header on and drops carriage returns so patterns with
    /// "\n" match. IndexOf gives -1 when the header is absent, and Substring then throws, so call
    /// it only while the play scene is loaded.
    /// </summary>
    static string Play(string screen) => screen.Substring(screen.IndexOf("[Scenes/Play/GamePlay]")).Replace("\r", "");

    /// <summary>
    /// Splitting on a marker gives one more piece than it occurs: two image clones give three
    /// pieces, hence the minus one.
    /// </summary>
    static int Images(Session s) => Play(s.Screen).Split("ImagePrefab(Clone)").Length - 1;

    [Fact]
    public void J38_PublishedList_NamesThumbnailsMenuBack()
    {
        using var server = new Server();
        using var s = new Session(server.Url);
        var id = Upload(s);
        s.Run("OnClickPlayButton");
        Assert.Contains("NameText \"サンプル1 はじめての脱出\"", s.Screen);
        Assert.Contains("CreatorText \"作成者:太郎\"", s.Screen);
        Assert.Contains("LikeText \"いいね:0\"", s.Screen);
        Assert.Contains("Thumbnail sprite 90x160", s.Screen);
        Assert.Contains("MenuDialog", s.Run("tap ScrollViewContent/0"));
        // The share URL is percent-encoded, so "%2F" is "/", "+" is a space and "%23" is "#".
        Assert.Contains("game%2F" + id + "+%23", s.Run("OnClickTweetButton"));
        Assert.DoesNotContain("MenuDialog", s.Screen);
        Assert.DoesNotContain("MenuDialog", s.Run("tap ScrollViewContent/0", "OnClickCancelButton"));
        Assert.DoesNotContain("[Scenes/Play/GameList]", s.Run("OnClickBackButton"));
    }

    [Fact]
    public void J38_PublishedList_FailedConnection_ShowsError()
    {
        // The test relies on nothing listening on port 1 of the loopback address.
        using var s = new Session("http://127.0.0.1:1/");
        s.Run("OnClickPlayButton");
        Assert.Contains("DebugText \"Connection refused", s.Screen);
        Assert.Contains("Indicator", s.Screen);
        Assert.DoesNotContain("GameCellPrefab(Clone)", s.Screen);
        // An HTTP error status is shown the same way, not read as a list.
        using var server = new Server();
        // A base path the server does not serve, so the list request gets a 404.
        using var e = new Session(server.Url + "x/");
        Assert.Contains("DebugText \"HTTP/1.1 404 Not Found\"", e.Run("OnClickPlayButton"));
    }

    [Fact]
    public void J39_PublishedGame_DownloadedAndPlayed()
    {
        using var server = new Server();
        using var s = new Session(server.Url);
        var id = Upload(s);
        // A fresh device: only the cloud and the server know the game.
        using var other = new Session(server.Url, s.Data + "/storage");
        // The second session has the first one's storage folder as its cloud, but none of its
        // local rows.
        other.Run("OnClickPlayButton", "tap ScrollViewContent/0", "OnClickPlayButton");
        Assert.Contains(id + "/game.json", other.Screen);
        Assert.Contains("BackgroundImage sprite 90x160", Play(other.Screen));
        Assert.Contains("DownloadProgress \"100%\"", Play(other.Screen));
        // All steps but the last reach the success message; the last tap then brings the clear
        // area.
        Assert.Contains("MessageText \"脱出成功！\"", other.Run(Walk1.SkipLast(1).ToArray()));
        Assert.Contains("ClearArea", other.Run(Walk1.Last()));
        // An image missing in the cloud: the failure shows in place of the download dialog.
        System.IO.File.Delete(System.IO.Path.Combine(s.Data, "storage", id, "prodimages", "key.png"));
        // Leave with confirmation, then open the game again so the download runs once more and
        // hits the missing file.
        other.Run("OnClickBackButton", "MessageDialog.OnClickOk", "tap ScrollViewContent/0", "OnClickPlayButton");
        Assert.Contains("DebugText \"ダウンロードに失敗しました。\"", Play(other.Screen));
        Assert.DoesNotContain("DownloadDialog", Play(other.Screen));
    }

    [Fact]
    public void J40_MoveButtons_ShownOnlyWhereThereIsAWay()
    {
        using var s = new Session();
        s.Run("OnClickMakeButton", "tap ScrollViewContent/0", "OnClickTestPlay");
        Assert.Contains("RightButton", Play(s.Screen));
        Assert.DoesNotContain("LeftButton", Play(s.Screen));
        Assert.DoesNotContain("BottomButton", Play(s.Screen));
        s.Run("OnClickRightButton");
        Assert.Contains("BackgroundImage sprite 72x128", Play(s.Screen));
        Assert.Contains("LeftButton", Play(s.Screen));
        Assert.DoesNotContain("RightButton", Play(s.Screen));
        // Skips the first move, which is already done, and stops before the last tap, so the
        // success message is still shown.
        s.Run(Walk1.Skip(1).Take(8).ToArray());
        Assert.Contains("MessageText \"脱出成功！\"", Play(s.Screen));
        Assert.DoesNotContain("Button", Play(s.Screen));
    }

    [Fact]
    public void J41_AreaSteps_MessagesFlagsCountersImagesItems()
    {
        using var s = new Session();
        // Sample 2 is the second list entry; the centre of the screen is on its door.
        s.Run("OnClickMakeButton", "tap ScrollViewContent/1", "OnClickTestPlay", "mouse 540 960", "OnClickBackground");
        Assert.Contains("MessageText \"扉には鍵がかかっている。\"", Play(s.Screen));
        // While a message shows, a tap only closes it.
        Assert.DoesNotContain("MessageText", Play(s.Run("OnClickRightButton")));
        Assert.Contains("BackgroundImage sprite 90x160", Play(s.Screen));
        s.Run("OnClickRightButton", "mouse 540 480");
        // One image part shows before the desk is tapped, and none once the box is taken.
        Assert.Equal(1, Images(s));
        s.Run("OnClickBackground");
        Assert.Contains("MessageText \"机の上の箱を手に入れた。\"", Play(s.Screen));
        Assert.Contains("ItemImage0 sprite 45x45", Play(s.Screen));
        Assert.Equal(0, Images(s));
        // The flag is now on: the desk gives nothing more.
        Assert.DoesNotContain("MessageText", s.Run("OnClickBackground", "OnClickBackground"));
        s.Run("OnClickLeftButton", "mouse 945 1056", "OnClickBackground", "OnClickBackground");
        Assert.DoesNotContain("MessageText", Play(s.Screen));
        Assert.Equal(1, Images(s));
        s.Run("OnClickBackground");
        Assert.Contains("MessageText \"ランプが点いた。\"", Play(s.Screen));
        Assert.Contains("ImagePrefab(Clone) sprite 30x30", Play(s.Screen));
        Assert.Equal(2, Images(s));
    }

    [Fact]
    public void Rules_HeldItemOpensTheDoorOnlyUnderTheCursor()
    {
        using var s = new Session();
        s.Run("OnClickMakeButton", "tap ScrollViewContent/0", "OnClickTestPlay", "OnClickRightButton", "mouse 540 384",
            "OnClickBackground", "OnClickBackground", "OnClickLeftButton", "mouse 540 960", "OnClickBackground");
        Assert.Contains("MessageText \"ドアには鍵がかかっている。\"", Play(s.Screen));
        // Close the message, hold item 0 and tap the door again with the cursor still at the
        // centre.
        s.Run("OnClickBackground", "OnClickItem 0", "OnClickBackground");
        Assert.Contains("MessageText \"鍵が開いた！\"", Play(s.Screen));
    }

    [Fact]
    public void J42_Items_SelectOpenLargeTapChangeStateClose()
    {
        using var s = new Session();
        s.Run("OnClickMakeButton", "tap ScrollViewContent/1", "OnClickTestPlay", "OnClickRightButton", "mouse 540 480",
            "OnClickBackground", "OnClickBackground", "OnClickLeftButton", "mouse 945 1056", "OnClickBackground",
            "OnClickBackground", "OnClickBackground", "OnClickBackground", "tap ItemImages/0");
        Assert.Contains("ItemCursor", Play(s.Screen));
        Assert.DoesNotContain("BlackBackImage", Play(s.Screen));
        s.Run("tap ItemImages/0");
        // In the dump a child sits on the next line, indented and numbered, so the large image
        // must be the backdrop's first child.
        Assert.Contains("BlackBackImage\n      0 ItemLargeImage sprite 45x45", Play(s.Screen));
        s.Run("mouse 540 960", "OnClickLargeImage");
        Assert.Contains("play sound: key-in1", s.Screen);
        Assert.Contains("MessageText \"箱が開いた！中に鍵が入っている。\"", Play(s.Screen));
        Assert.Contains("ItemLargeImage sprite 40x40", Play(s.Screen));
        Assert.Contains("ItemImage0 sprite 40x40", Play(s.Screen));
        // The first tap only closes the message; the second takes the key out of the box.
        s.Run("OnClickLargeImage", "OnClickLargeImage");
        Assert.Contains("MessageText \"箱から鍵を取り出した。\"", Play(s.Screen));
        Assert.Contains("ItemImage0 sprite 45x45", Play(s.Screen));
        // The key replaces the box in the same slot, so no second slot appears.
        Assert.DoesNotContain("ItemImage1", Play(s.Screen));
        Assert.DoesNotContain("BlackBackImage", s.Run("OnClickLargeImage", "OnClickItemClose"));
        // Using the key on the door: it opens, the key goes, then the end scene.
        s.Run("mouse 540 960", "OnClickBackground");
        Assert.Contains("play sound: door-open1", s.Screen);
        Assert.Contains("MessageText \"扉が開いた！\"", Play(s.Screen));
        Assert.Contains("ImagePrefab(Clone) sprite 36x60", Play(s.Screen));
        Assert.DoesNotContain("ItemImage0", Play(s.Screen));
        Assert.Contains("MessageText \"脱出成功！\"", s.Run("OnClickBackground"));

        // An area made in the item editor: the start event gives the item, a tap on the opened item shows its message.
        using var own = new Session();
        own.MakeGame("G42");
        own.Run("OnClickImage", "OnClickCreateImage", "OnClickShootButton", "set TypeDropdown 2", "OnClickCreateImage", "OnClickShootButton", "OnClickBack",
            "OnClickItem", "OnClickCreateItem", "OnClickSetItemImageButton", "tap ScrollViewContent/0", "OnClickBackground", "OnClickAddEvent normal",
            "tap ScrollViewContent/1", "set MessageInputField opened", "OnClickMessageDialogOk", "OnClickBackButton", "OnClickBackButton", "OnClickBackButton",
            "OnClickScene", "tap ScrollViewContent/0", "OnClickSetBackgroundButton", "tap ScrollViewContent/0", "OnClickSetStartEventButton",
            "OnClickAddEvent normal", "tap ScrollViewContent/5", "tap ScrollViewContent/0", "OnClickBackButton", "OnClickBackButton", "OnClickBackButton",
            "OnClickTestPlay", "tap ItemImages/0", "tap ItemImages/0", "mouse 540 960", "OnClickLargeImage");
        Assert.Contains("MessageText \"opened\"", Play(own.Screen));
    }

    [Fact]
    public void J43_EndScene_ClearsLocalGame_DownloadedOffersPostAndOneLike()
    {
        using var server = new Server();
        using var s = new Session(server.Url);
        s.Run("OnClickMakeButton", "tap ScrollViewContent/0", "OnClickTestPlay");
        // The flag may still be null before any clear, so null is read as 0.
        Assert.Equal(0, s.Query("select ifnull(clear_flag, 0) as c from games where id = 1").Rows[0]["c"]);
        s.Run(Walk1);
        Assert.Equal(1, s.Query("select clear_flag from games where id = 1").Rows[0]["clear_flag"]);
        Assert.Contains("ClearArea", Play(s.Screen));
        Assert.DoesNotContain("TweetButton", Play(s.Screen));
        // The clear area takes no more taps.
        Assert.Contains("ClearArea", s.Run("OnClickBackground"));

        // Back to the title first, because Upload starts from the title's make button.
        s.Run("OnClickBackButton", "MessageDialog.OnClickOk", "OnClickBack", "OnClickTitle");
        var id = Upload(s);
        // From the title: the published list, its first game, play, then the full walk.
        s.Run(new[] { "OnClickPlayButton", "tap ScrollViewContent/0", "OnClickPlayButton" }.Concat(Walk1).ToArray());
        Assert.Contains("ClearArea\n      0 TweetButton\n      1 LikeButton\n", Play(s.Screen));
        Assert.Contains("%E3%82%92%E3%82%AF%E3%83%AA%E3%82%A2%E3%81%97%E3%81%9F!+", s.Run("OnClickTweetButton"));
        Assert.Contains("LikeButton (disabled)", s.Run("OnClickLikeButton"));
        // The like is stored under the game's public id.
        Assert.Equal(id, s.Query("select id from likes").Rows[0]["id"]);
        Assert.Contains("LikeText \"いいね:1\"", s.Run("OnClickBackButton", "MessageDialog.OnClickOk"));
        // Played again, the like stays used.
        s.Run(new[] { "tap ScrollViewContent/0", "OnClickPlayButton" }.Concat(Walk1).ToArray());
        Assert.Contains("LikeButton (disabled)", Play(s.Screen));
    }

    [Fact]
    public void J44_Back_AfterConfirmation()
    {
        using var s = new Session();
        s.Run("OnClickMakeButton", "tap ScrollViewContent/0", "OnClickTestPlay", "OnClickBackButton");
        // The confirmation text is the dialog's first child.
        Assert.Contains("MessageDialog\n      0 MessageText \"前の画面に戻りますか？\"", Play(s.Screen));
        Assert.DoesNotContain("MessageDialog", Play(s.Run("MessageDialog.OnClickCancel")));
        s.Run("OnClickBackButton", "MessageDialog.OnClickOk");
        Assert.DoesNotContain("[Scenes/Play/GamePlay]", s.Screen);
        Assert.Contains("[Scenes/Make/Menu]", s.Screen);
    }

    [Fact]
    public void J45_TestScene_PickerAndRotator()
    {
        using var s = new Session();
        s.Run("load Scenes/Test");
        Assert.Contains("[Scenes/Test]", s.Screen);
        // The rotator turns between two reads, so its z angle must grow once the screen has been
        // shown.
        var first = s.Controller<Kakera.Rotator>().transform.eulerAngles.z;
        Assert.Matches(@"Rotator rot \(0, 0, [0-9.]+\)", s.Run("show"));
        Assert.True(s.Controller<Kakera.Rotator>().transform.eulerAngles.z > first);
        // Nothing picked: the picker fails and nothing is printed.
        Assert.DoesNotContain("cache", s.Run("OnClickStart"));
        // "pick" sets the file the picker returns next; the start button then copies it into the
        // cache as "fuga".
        s.Run("pick " + System.IO.Path.Combine(UnityEngine.Application.streamingAssetsPath, "Android/sample1/key.png"), "OnClickStart");
        var picked = System.IO.Path.Combine(s.Data, "cache", "fuga");
        Assert.Contains(picked + "\n", s.Screen.Replace("\r", ""));
        Assert.True(System.IO.File.Exists(picked));
    }

    /// <summary>
    /// Builds a step from its id, type, value and the ids of its child steps, in the order given.
    /// </summary>
    static ProcessDto P(int id, int type, string value, params int[] children) => new ProcessDto(id, type, value, children);
    /// <summary>
    /// The values of the made list in run order. FLAG and ADD_NUM steps take effect while the list
    /// is made and do not appear in it.
    /// </summary>
    static string Values(List<ProcessDto> list) => string.Join(" ", list.Select(p => p.value));

    [Fact]
    public void Rules_IfAndOr_ExitStopsEnclosingLoop_RunStopsAtMessageAndMove()
    {
        using var s = new Session();
        s.Run("OnClickMakeButton", "tap ScrollViewContent/1", "OnClickTestPlay");
        var p = new Process(s.Controller<GamePlayController>());
        // Sample 2's lamp flag (off) and switch counter (0), and its end scene.
        string Id(string sql) => s.Query(sql).Rows[0]["id"].ToString();
        int f = int.Parse(Id("select id from flags where game_id = 2 and name = 'ランプ'"));
        int n = int.Parse(Id("select id from flags where game_id = 2 and name = 'スイッチ回数'"));
        string end = Id("select end_scene_id as id from games where id = 2");
        // A condition is "flag:<id>=t|f" or "num:<id>=<n>"; several are separated by spaces.
        var d = new RootDto(flags: new[] { new FlagDto(f), new FlagDto(n) }, processes: new[] {
            P(1, Process.IF_AND, $"flag:{f}=f num:{n}=0", 21), P(2, Process.IF_AND, $"flag:{f}=t num:{n}=0", 22),
            P(3, Process.IF_OR, $"flag:{f}=t num:{n}=1", 23), P(4, Process.IF_OR, $"flag:{f}=t num:{n}=0", 24),
            P(5, Process.IF_AND, $"num:{n}=0", 6, 25), P(6, Process.IF_OR, $"flag:{f}=f", 26, 99), P(7, Process.MESSAGE, "after"),
            P(8, Process.FLAG, f + ":t"), P(9, Process.ADD_NUM, n.ToString()), P(10, Process.IF_AND, $"flag:{f}=t num:{n}=1", 22),
            P(11, Process.MOVE, end),
            P(21, Process.MESSAGE, "a"), P(22, Process.MESSAGE, "b"), P(23, Process.MESSAGE, "c"), P(24, Process.MESSAGE, "d"),
            P(25, Process.MESSAGE, "e"), P(26, Process.MESSAGE, "f"), P(99, Process.EXIT, "") });
        // Lamp off, counter 0. Step 1 holds, so a; step 2 fails on the lamp; step 3 fails on both;
        // step 4 holds on the counter, so d.
        Assert.Equal("a d", Values(p.MakeRunProcess(d, new[] { 1, 2, 3, 4 })));
        // A game without an images array initialises like one with none.
        new RootDto().Init(new Dictionary<string, UnityEngine.Texture2D>());
        // EXIT two IFs down ends the outer list too; the next run starts afresh.
        Assert.Equal("f", Values(p.MakeRunProcess(d, new[] { 5, 7 })));
        // The call before gives f: step 5 takes 6 and 25, step 6 yields f and then EXIT, so e and
        // after are skipped. This call carries no EXIT state over.
        Assert.Equal("after", Values(p.MakeRunProcess(d, new[] { 7 })));
        // Flags and counters change while the list is made, so a later IF sees them.
        var q = p.MakeRunProcess(d, new[] { 8, 9, 10, 21, 11, 7 });
        // Step 8 turns the lamp on and step 9 makes the counter 1, so step 10 holds and b comes
        // first. The move is kept as its scene id.
        Assert.Equal($"b a {end} after", Values(q));
        // Run goes up to and including the first message or move and leaves the rest in q.
        p.Run(ref q);
        Assert.Equal($"a {end} after", Values(q));
        Assert.Contains("MessageText \"b\"", Play(s.Run("show")));
        // These two calls show a, then make the move to the end scene, leaving only after.
        p.Run(ref q);
        p.Run(ref q);
        Assert.Equal("after", Values(q));
        Assert.Contains("MessageText \"脱出成功！\"", Play(s.Run("show")));
    }
}
