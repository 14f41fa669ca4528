/*
 * Tests that drive the game editor's flag, counter, item and item-state screens through a Session,
 * using scripted commands (handler names, taps, long presses, field sets), then check both the
 * returned screen text and the database rows read back with SQL. Each test makes a game named G
 * and queries rows with game_id 3. AddStep, HoldDelete and HoldDeleteState wrap command sequences
 * that recur, so row numbers passed to them index the list shown at that moment. The scene, step
 * and state list positions are fixed by the order in which each test creates its data.
 */
using System.Linq;
using Xunit;

public class FlagItemTests
{
    const string InUse = "既に使用されているため、削除できません。";

    /// <summary>From the Menu: scene1's start event gets a step (cell: its row in the step list), the picks run, back to the Menu.</summary>
    internal static string AddStep(Session s, int cell, params string[] picks)
    {
        // Always works on the first scene's start event, so every step added this way lands in the
        // same processes table the tests query.
        s.Run("OnClickScene", "tap ScrollViewContent/0", "OnClickSetStartEventButton", "OnClickAddEvent normal", "tap ScrollViewContent/" + cell);
        var screen = s.Run(picks);
        s.Run("OnClickBackButton", "OnClickBackButton", "OnClickBackButton");
        return screen;
    }

    /// <summary>
    /// Builds the expected process values from real ids; the name is pasted into the SQL as is, so
    /// it must not contain a quote.
    /// </summary>
    static int Id(Session s, string table, string name) => (int)s.Query($"select id from {table} where game_id = 3 and name = '{name}'").Rows[0]["id"];

    /// <summary>Long press the row, OK on the delete dialog; returns the screen.</summary>
    static string HoldDelete(Session s, int row) => s.Run("hold ScrollViewContent/" + row, "DeleteDialog.OnClickOk");

    [Fact]
    public void J26_Flags_CreateEditFilterDeletePick()
    {
        using var s = new Session();
        s.MakeGame("G");
        // OK with an empty name is refused and the edit dialog stays open.
        s.Run("OnClickFlag", "OnClickCreateFlag", "OnClickEditOk");
        Assert.Contains(" EditDialog", s.Screen);
        s.Run("set FlagNameInputField F1", "OnClickEditOk", "OnClickCreateFlag", "set FlagNameInputField C1", "set TypeToggle on", "OnClickEditOk",
            "OnClickCreateFlag", "set FlagNameInputField F2", "OnClickEditOk");
        // Type 0 is a flag and 1 a counter, and rows come back in creation order.
        Assert.Equal("F1|0,C1|1,F2|0", s.Rows("select name, type from flags where game_id = 3"));
        // Filter 1 lists only flags, so F2 shows and C1 does not; filter 2 lists only counters.
        Assert.Contains("\"F2\"", s.Run("set TypeDropdown 1"));
        Assert.DoesNotContain("\"C1\"", s.Screen);
        Assert.DoesNotContain("\"F1\"", s.Run("set TypeDropdown 2"));
        // Filter 0 lists everything again, so row 0 is F1 and tapping it opens it for editing.
        s.Run("set TypeDropdown 0", "tap ScrollViewContent/0");
        Assert.Contains("FlagNameInputField input \"F1\"", s.Screen);
        s.Run("set FlagNameInputField F1b", "set TypeToggle on", "OnClickEditOk");
        // In the full list (F1b, C1, F2), row 2 is F2, which nothing uses, so it is deleted.
        HoldDelete(s, 2);
        Assert.Equal("F1b|1,C1|1", s.Rows("select name, type from flags where game_id = 3"));
        // 選択モード: カウンター+1 の手順からカウンターだけを選ぶ
        s.Run("OnClickBackButton", "OnClickScene", "tap ScrollViewContent/0", "OnClickSetStartEventButton", "OnClickAddEvent normal", "tap ScrollViewContent/3");
        Assert.Contains("TitleText \"フラグ選択\"", s.Screen);
        // The picker is locked to counters. F1b is now a counter too, so the list is F1b, C1 and
        // row 1 picks C1.
        Assert.Contains("dropdown 2 [すべて|フラグ|カウンター] (disabled)", s.Screen);
        s.Run("tap ScrollViewContent/1");
        // Step type 10 stores the picked counter's id as its value.
        Assert.Equal("10|" + Id(s, "flags", "C1"), s.Rows("select type, value from processes where game_id = 3"));
    }

    [Fact]
    public void Flags_DeleteRefusedWhileAnyStepOrConditionNamesIt()
    {
        using var s = new Session();
        s.MakeGame("G");
        s.Run("OnClickFlag");
        // Flags F1 to F3 and counters C1 to C3, in that order, so list rows 0 to 5 follow this
        // order.
        foreach (var (name, counter) in new[] { ("F1", false), ("F2", false), ("F3", false), ("C1", true), ("C2", true), ("C3", true) })
            s.Run("OnClickCreateFlag", "set FlagNameInputField " + name, "set TypeToggle " + (counter ? "on" : "off"), "OnClickEditOk");
        s.Run("OnClickBackButton");
        AddStep(s, 2, "OnClickSelectFlagButton", "tap ScrollViewContent/0", "OnClickFlagDialogOk");       // フラグ操作 F1
        AddStep(s, 3, "tap ScrollViewContent/0");                                                           // カウンター+1 C1
        AddStep(s, 4, "tap ScrollViewContent/1");                                                           // カウンターリセット C2
        AddStep(s, 10, "EditDialog.OnClickSelectFlag", "tap ScrollViewContent/1", "EditDialog.OnClickOkButton"); // IF flag:F2
        AddStep(s, 11, "EditDialog.OnClickSelectFlag", "tap ScrollViewContent/5", "EditDialog.OnClickOkButton"); // IF num:C3
        // Values by step: flag operation id:t, counter +1 and counter reset the bare id, and IF
        // conditions flag:id=t and num:id=0.
        Assert.Equal($"3|{Id(s, "flags", "F1")}:t,10|{Id(s, "flags", "C1")},11|{Id(s, "flags", "C2")},4|flag:{Id(s, "flags", "F2")}=t,5|num:{Id(s, "flags", "C3")}=0",
            s.Rows("select type, value from processes where game_id = 3 order by id"));
        s.Run("OnClickFlag");
        // Rows 0, 1, 3, 4 and 5 are F1, F2, C1, C2 and C3, each named by a step or a condition;
        // each refusal must be dismissed before the next long press.
        foreach (var row in new[] { 0, 1, 3, 4, 5 }) {
            Assert.Contains("MessageText \"" + InUse + "\"", HoldDelete(s, row));
            s.Run("ErrorDialog.OnClickOk");
        }
        // Row 2 is F3, the only unused one, so only it is deleted.
        Assert.DoesNotContain(InUse, HoldDelete(s, 2));
        Assert.Equal("F1,F2,C1,C2,C3", s.Rows("select name from flags where game_id = 3"));
    }

    [Fact]
    public void J27_Items_CreateRenamePickDelete()
    {
        using var s = new Session();
        s.MakeGame("G");
        s.Run("OnClickItem", "OnClickCreateItem");
        Assert.Contains("[Scenes/Make/ItemEdit]", s.Screen);
        // Leaving and creating again gives a second item with the default name item2.
        s.Run("OnClickBackButton", "OnClickCreateItem", "OnClickBackButton");
        s.Run("hold ScrollViewContent/0", "OnClickChangeItemName", "set ItemNameDialog/InputField 鍵", "ItemNameDialog.OnClickOk");
        Assert.Contains("Text \"鍵\"", s.Screen);
        // Each new item starts with exactly one state.
        Assert.Equal("鍵|1,item2|1", s.Rows("select i.name, count(*) from items i join item_states t on t.item_id = i.id where i.game_id = 3 group by i.id"));
        s.Run("OnClickBackButton");
        AddStep(s, 5, "tap ScrollViewContent/0");   // アイテム取得: 鍵
        Assert.Equal("6|" + Id(s, "items", "鍵"), s.Rows("select type, value from processes where game_id = 3"));
        s.Run("OnClickItem", "hold ScrollViewContent/0", "OnClickDeleteItem");
        Assert.Contains("MessageText \"鍵\\n削除しますか？\"", s.Screen);
        // The acquire step added above names 鍵, so deletion is refused after the confirm dialog.
        Assert.Contains("MessageText \"" + InUse + "\"", s.Run("DeleteDialog.OnClickOk"));
        // Row 1 is item2, which no step uses, so it goes.
        s.Run("ErrorDialog.OnClickOk", "hold ScrollViewContent/1", "OnClickDeleteItem", "DeleteDialog.OnClickOk");
        Assert.DoesNotContain("item2", s.Screen);
        Assert.Equal("鍵|1", s.Rows("select i.name, count(*) from items i join item_states t on t.item_id = i.id where i.game_id = 3 group by i.id"));
    }

    [Fact]
    public void J28_ItemEdit_ImageAreasAndStates()
    {
        using var s = new Session();
        s.MakeGame("G");
        // Shoots an image of type 2, the item type, so the item image picker has one entry.
        s.Run("OnClickImage", "set TypeDropdown 2", "OnClickCreateImage", "OnClickShootButton", "OnClickBack");
        s.Run("OnClickItem", "OnClickCreateItem", "OnClickSetItemImageButton");
        Assert.Contains("TypeDropdown dropdown 2 [シーン|シーン部品|アイテム] (disabled)", s.Screen);
        Assert.Contains("ItemImage sprite 640x480", s.Run("tap ScrollViewContent/0"));
        // Picking sets the item's state image to that item-type image.
        Assert.Equal(s.Rows("select id from images where game_id = 3 and type = 2"), s.Rows("select image_id from item_states where game_id = 3"));
        s.Run("OnClickBackground");
        Assert.Contains("[Scenes/Make/EventEdit]", s.Screen);
        // OnClickBackground creates an event area on the item state; this checks its stored size.
        Assert.Equal("0.5|0.28125", s.Rows("select width, height from events where item_state_id in (select id from item_states where game_id = 3)"));
        // Tapping the area opens the same event again without adding one.
        s.Run("OnClickBackButton", "tap EventArea/0");
        Assert.Contains("[Scenes/Make/EventEdit]", s.Screen);
        Assert.Equal("1", s.Rows("select count(*) from events where item_state_id in (select id from item_states where game_id = 3)"));
        s.Run("OnClickBackButton", "hold EventArea/0", "DeleteDialog.OnClickOk");
        Assert.DoesNotContain("EventImagePrefab", s.Screen);
        Assert.Equal("0", s.Rows("select count(*) from events where item_state_id in (select id from item_states where game_id = 3)"));
        // 状態を作って切り替え、元の状態に戻る
        s.Run("OnClickManageStateButton", "OnClickCreateItemState");
        // A new state has no image, so ItemImage prints with nothing after it.
        Assert.Contains("ItemImage\n", s.Screen);
        s.Run("OnClickManageStateButton");
        Assert.Contains("Text \"state2\"", s.Screen);
        Assert.Contains("ItemImage sprite 640x480", s.Run("tap ScrollViewContent/0"));
    }

    [Fact]
    public void J29_ItemStates_CreatePickStartDelete()
    {
        using var s = new Session();
        s.MakeGame("G");
        // One item with three states: the first made with the item, then state2 and state3.
        s.Run("OnClickItem", "OnClickCreateItem", "OnClickManageStateButton", "OnClickCreateItemState", "OnClickManageStateButton", "OnClickCreateItemState",
            "OnClickBackButton", "OnClickBackButton");
        // 状態変更の手順で state2 を選ぶ
        s.Run("OnClickItem", "tap ScrollViewContent/0", "OnClickBackground", "OnClickAddEvent normal", "tap ScrollViewContent/6");
        Assert.Contains("TitleText \"アイテム状態選択\"", s.Screen);
        s.Run("tap ScrollViewContent/1");
        Assert.Contains("Text \"アイテム状態変更:state2\"", s.Screen);
        s.Run("OnClickBackButton", "OnClickManageStateButton");
        Assert.Contains("StartMark", s.Screen);
        Assert.Contains("MessageText \"" + InUse + "\"", HoldDeleteState(s, 0));   // 開始状態
        s.Run("ErrorDialog.OnClickOk");
        Assert.Contains("MessageText \"" + InUse + "\"", HoldDeleteState(s, 1));   // 手順で使用中
        // Making state3 the start state frees state1 from the start rule.
        s.Run("ErrorDialog.OnClickOk", "hold ScrollViewContent/2", "OnClickMenuStartStateButton");
        Assert.Equal(Id(s, "item_states", "state3").ToString(), s.Rows("select start_state_id from items where game_id = 3"));
        // Row 0 is state1, now neither the start state nor used by a step.
        HoldDeleteState(s, 0);
        Assert.Equal("state2,state3", s.Rows("select name from item_states where game_id = 3"));
    }

    static string HoldDeleteState(Session s, int row) => s.Run("hold ScrollViewContent/" + row, "OnClickMenuDeleteButton", "ItemDeleteDialog.OnClickOk");
}
