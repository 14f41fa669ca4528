/*
 * Builds events step by step through the event editor's commands and checks both the rendered step
 * list and the processes table. Setup prepares a flag, a counter, an item and a second scene, then
 * opens scene1's start event. Add picks a placement and a picker row, and Texts reads each step
 * label back from the newest scene's output. Queries filter on game_id 3, the game made after the
 * two imported samples.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>J23–J25: an event's steps (EventEdit, EventSelect, IfList with IfDialog and ChangeImageDialog).</summary>
public class StepTests
{
    /// <summary>The texts of the newest scene, top to bottom.</summary>
    static string[] Texts(Session s) => Regex.Matches(s.Screen.Substring(s.Screen.LastIndexOf("\n[")), "Text \"(.*)\"")
        .Select(m => m.Groups[1].Value).ToArray();

    /// <summary>From the Menu: a flag F, a counter C, an item item1, scene2, then scene1's start event opens.</summary>
    static void Setup(Session s, string game)
    {
        s.MakeGame(game);
        // TypeToggle turns the second flag into a counter. In the scene list scene1 is row 0 and
        // scene2 is row 1, which the move step picks later.
        s.Run("OnClickFlag", "OnClickCreateFlag", "set FlagNameInputField F", "OnClickEditOk",
            "OnClickCreateFlag", "set FlagNameInputField C", "set TypeToggle on", "OnClickEditOk", "OnClickBackButton",
            "OnClickItem", "OnClickCreateItem", "OnClickBackButton", "OnClickBackButton",
            "OnClickScene", "OnClickCreateScene", "OnClickBackButton", "tap ScrollViewContent/0", "OnClickSetStartEventButton");
    }

    /// <summary>Adds a step: how ("normal", "before", ...), the picker's row, then the commands that fill it in.</summary>
    static void Add(Session s, string how, int row, params string[] then)
    {
        // The placement word goes with OnClickAddEvent and applies to the selected step. As J24
        // shows, the picker rows run: 0 move, 1 message, 2 flag, 3 and 4 counter add and reset, 5
        // and 6 item get and delete, 7 to 9 image show, hide and change, 10 IF AND, 11 IF OR, 12
        // sound, 13 end.
        s.Run("OnClickAddEvent " + how, "tap ScrollViewContent/" + row);
        s.Run(then);
    }

    static void Message(Session s, string how, string text) => Add(s, how, 1, "set MessageInputField " + text, "OnClickMessageDialogOk");
    /// <summary>
    /// Flag row 0 is F; a Dropdown3 value of 0 gives ON and 1 gives OFF.
    /// </summary>
    static void IfOnFlag(Session s, string how, int row, int value) =>
        Add(s, how, row, "EditDialog.OnClickSelectFlag", "tap ScrollViewContent/0", "set EditDialog/Dropdown3 " + value, "EditDialog.OnClickOkButton");

    [Fact]
    public void J23_EventSteps_TreeBeforeAfterInnerEditDelete()
    {
        using var s = new Session();
        Setup(s, "G23");
        Message(s, "normal", "a");
        IfOnFlag(s, "normal", 10, 0);
        // Selecting the IF enables adding a step inside it.
        s.Run("tap ScrollViewContent/1");
        Assert.DoesNotContain("AddInnerButton (disabled)", s.Screen);
        Message(s, "inner", "b");
        s.Run("tap ScrollViewContent/1");
        IfOnFlag(s, "inner", 11, 1);
        // Row 3 is now the nested IF, below a, the outer IF and b.
        s.Run("tap ScrollViewContent/3");
        Message(s, "inner", "c");
        // A message step holds no inner steps, so the inner button is disabled.
        s.Run("tap ScrollViewContent/0");
        Assert.Contains("AddInnerButton (disabled)", s.Screen);
        Message(s, "before", "z");
        // After z went before a, row 3 is b, so y lands right after it inside the outer IF.
        s.Run("tap ScrollViewContent/3");
        Message(s, "after", "y");
        s.Run("tap ScrollViewContent/0", "OnClickEditButton");
        Assert.Contains("MessageInputField input \"z\"", s.Screen);
        s.Run("set MessageInputField zz", "OnClickMessageDialogOk");
        // Each nesting level adds four spaces of indent to the label.
        Assert.Equal(new[] { "メッセージ表示:zz", "メッセージ表示:a", "IF分岐(AND):FがONなら", "    メッセージ表示:b", "    メッセージ表示:y",
            "    IF分岐(OR):FがOFFなら", "        メッセージ表示:c" }, Texts(s));

        // deleting the outer IF takes its steps and the inner IF's steps with it
        s.Run("hold ScrollViewContent/2", "DeleteDialog.OnClickOk");
        Assert.Equal(new[] { "メッセージ表示:zz", "メッセージ表示:a" }, Texts(s));
        // The two remaining steps hold numbers 0 and 1, with their message texts in value.
        Assert.Equal("zz|0;a|1", s.Rows("select value, number from processes where game_id = 3 order by number", ";"));
    }

    [Fact]
    public void J24_StepTypes_AddEachAndLabel()
    {
        using var s = new Session();
        Setup(s, "G24");
        // an image part of scene1 without a picture
        s.Run("OnClickBackButton", "OnClickChangeTapModeButton 1", "mouse 540 960", "OnClickBackground", "OnClickBack", "OnClickSetStartEventButton");
        // A scene event's picker does not offer the item state change step.
        Assert.DoesNotContain("アイテム状態変更", s.Run("OnClickAddEvent normal"));
        s.Run("OnClickBackButton");
        // The move step picks row 1 of the scene list, scene2.
        Add(s, "normal", 0, "tap ScrollViewContent/1");
        Message(s, "normal", "hi");
        // ActionDropdown 1 sets the flag OFF and 0 sets it ON, as the edit below shows.
        Add(s, "normal", 2, "OnClickSelectFlagButton", "tap ScrollViewContent/0", "set ActionDropdown 1", "OnClickFlagDialogOk");
        Add(s, "normal", 3, "tap ScrollViewContent/0");
        Add(s, "normal", 4, "tap ScrollViewContent/0");
        Add(s, "normal", 5, "tap ScrollViewContent/0");
        Add(s, "normal", 6, "tap ScrollViewContent/0");
        // The image steps target the part that has no picture, so their labels show it as unset.
        Add(s, "normal", 7, "tap ImageArea/0");
        Add(s, "normal", 8, "tap ImageArea/0");
        Add(s, "normal", 9, "ChangeImageDialog.OnClickOk");
        IfOnFlag(s, "normal", 10, 0);
        Add(s, "normal", 11, "EditDialog.OnClickSelectItem", "tap ScrollViewContent/0", "set EditDialog/Dropdown3 1", "EditDialog.OnClickOkButton");
        Add(s, "normal", 12, "set PlayToggle off", "tap ScrollViewContent/0");
        // The end step needs no input.
        Add(s, "normal", 13);
        Assert.Equal(new[] { "移動:scene2", "メッセージ表示:hi", "フラグ操作:F->OFF", "数値加算:C", "数値リセット:C", "アイテム取得:item1",
            "アイテム削除:item1", "画像表示:画像未設定", "画像非表示:画像未設定", "画像変更:nothing->0", "IF分岐(AND):FがONなら",
            "IF分岐(OR):item1を持っていたら", "効果音再生:ドアを開ける", "処理終了:" }, Texts(s));
        // moving to scene2 gives scene2 a way back down
        Assert.Equal("1", s.Rows("select count(*) from events e, scenes c where e.scene_id = c.id and c.name = 'scene2' and c.game_id = 3 and e.type = 4"));

        s.Run("tap ScrollViewContent/2", "OnClickEditButton");
        Assert.Contains("FlagText \"フラグ:F\"", s.Screen);
        // Confirming without changes keeps OFF.
        s.Run("OnClickFlagDialogOk");
        Assert.Equal("フラグ操作:F->OFF", Texts(s)[2]);
        s.Run("tap ScrollViewContent/2", "OnClickEditButton", "set ActionDropdown 0", "OnClickFlagDialogOk");
        Assert.Equal("フラグ操作:F->ON", Texts(s)[2]);

        // an item state's event offers the state change and no scene steps
        s.Run("OnClickBackButton", "OnClickBackButton", "OnClickBackButton",
            "OnClickItem", "tap ScrollViewContent/0", "OnClickBackground", "OnClickAddEvent normal");
        Assert.DoesNotContain("\"移動\"", s.Screen);
        // In this picker the state change sits at row 6, and its list's row 0 is state1.
        s.Run("tap ScrollViewContent/6", "tap ScrollViewContent/0");
        Assert.Equal(new[] { "アイテム状態変更:state1" }, Texts(s));
    }

    [Fact]
    public void J24_Rules_MessageEmptyAndCut_IfDepth()
    {
        using var s = new Session();
        Setup(s, "G24b");
        Add(s, "normal", 1, "OnClickMessageDialogOk");
        // An empty message is refused, so the dialog stays open.
        Assert.Contains("1 MessageDialog", s.Screen);
        s.Run("set MessageInputField " + new string('あ', 300), "OnClickMessageDialogOk");
        // A 300-character message is saved cut to 256 characters.
        Assert.Equal("256", s.Rows("select length(value) from processes where game_id = 3"));

        IfOnFlag(s, "normal", 10, 0);
        s.Run("tap ScrollViewContent/1");
        IfOnFlag(s, "inner", 10, 0);
        // Two IF levels are allowed; adding an IF inside the nested IF is refused with a depth
        // message.
        s.Run("tap ScrollViewContent/2", "OnClickAddEvent inner", "tap ScrollViewContent/10");
        Assert.Contains("IFの階層が深すぎます。", s.Screen);
        // The refused IF is not saved, leaving the message and the two IFs.
        Assert.Equal("3", s.Rows("select count(*) from processes where game_id = 3"));
    }

    [Fact]
    public void J25_IfConditions_FlagsCountersItems()
    {
        using var s = new Session();
        Setup(s, "G25");
        IfOnFlag(s, "normal", 10, 0);
        s.Run("tap ScrollViewContent/0", "OnClickEditButton");
        // Editing an IF opens its condition list, whose title is the last text.
        Assert.Equal("IF分岐作成(AND)", Texts(s).Last());
        // Flag row 1 is the counter C, so Dropdown3 holds the compared value 5; the item condition
        // keeps its default, shown as using item1.
        s.Run("OnClickCreateButton", "EditDialog.OnClickSelectFlag", "tap ScrollViewContent/1", "set EditDialog/Dropdown3 5", "EditDialog.OnClickOkButton",
            "OnClickCreateButton", "EditDialog.OnClickSelectItem", "tap ScrollViewContent/0", "EditDialog.OnClickOkButton");
        Assert.Equal(new[] { "FがONなら", "C=5なら", "item1を使っていたら" }, Texts(s).Take(3));
        s.Run("tap ScrollViewContent/0");
        // A flag condition offers ON and OFF as its dropdown options.
        Assert.Contains("Dropdown3 dropdown 0 [ON|OFF]", s.Screen);
        s.Run("set EditDialog/Dropdown3 1", "EditDialog.OnClickOkButton", "tap ScrollViewContent/2");
        Assert.Contains("SubjectText \"アイテム:item1\"", s.Screen);
        // Dropdown value 1 turns the item condition into having item1; holding row 1 deletes the
        // counter condition.
        s.Run("set EditDialog/Dropdown3 1", "EditDialog.OnClickOkButton", "hold ScrollViewContent/1", "DeleteDialog.OnClickOk", "OnClickBackButton");
        Assert.Equal(new[] { "IF分岐(AND):FがOFFなら AND item1を持っていたら" }, Texts(s));
        string f = s.Rows("select id from flags where name = 'F' and game_id = 3"), i = s.Rows("select id from items where game_id = 3");
        // The conditions are stored space-separated in one value, with the OFF flag written as =f.
        Assert.Equal($"flag:{f}=f has_item:{i}", s.Rows("select value from processes where game_id = 3"));
    }
}
