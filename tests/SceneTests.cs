/*
 * Drives the scene list and scene editor from the Menu. It creates, opens, marks and deletes
 * scenes, sets backgrounds, and adds, moves, scales, hides and deletes click areas and scene
 * images. It also links scenes by move buttons and adds start event steps. Geometry is read from
 * the events and scene_images rows as x, y, width and height, as fractions of the panel with the
 * centre at 0, and compared with Near. Top reads which screen is on top from the last bracketed
 * line of the screen dump.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>J17–J22: the scene list and the scene editor, driven from the Menu.</summary>
public class SceneTests
{
    /// <summary>
    /// Sample 1's room.png next to the test build, fed to the gallery pick as a background.
    /// </summary>
    static readonly string Room = Path.Combine(AppContext.BaseDirectory, "StreamingAssets/Android/sample1/room.png");

    /// <summary>
    /// The last "[...]" line in the dump is the screen on top.
    /// </summary>
    static string Top(Session s) => Regex.Matches(s.Screen, @"^\[(.*)\]$", RegexOptions.Multiline).Last().Groups[1].Value;
    static double[] Rect(Session s, string table, string where) =>
        s.Query($"select x, y, width, height from {table} where {where}").Rows[0].Values.Select(Convert.ToDouble).ToArray();

    static void Near(double[] expected, double[] actual)
    {
        // Compares to a tolerance of 1e-4, over the length of expected only.
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 1e-4);
    }

    /// <summary>Menu → scene list → scene1's editor.</summary>
    static void OpenScene1(Session s, string game)
    {
        s.MakeGame(game);
        s.Run("OnClickScene", "tap ScrollViewContent/0");
    }

    /// <summary>
    /// Drags the object at the screen's centre in the move mode by (108, 192), then in the scale mode grows it by
    /// (108, 84), back in the edit mode. Its centre ends at (0.1, 0.1) of the panel; what it was (w, h) gains (0.1, 0.04375).
    /// </summary>
    static double[] Drag(Session s, int tapMode, double w, double h)
    {
        // Three presses of the same mode button go move, scale, then back to edit, since a
        // repeated press cycles.
        s.Run("OnClickChangeTapModeButton " + tapMode, "drag Panel 540 960 648 1152", "OnClickChangeTapModeButton " + tapMode,
            "drag Panel 648 1152 756 1236", "OnClickChangeTapModeButton " + tapMode);
        // 108 and 192 pixels are 0.1 of a 1080x1920 panel, and 84 is 0.04375 of 1920. For w = 0.1
        // and h = 0.05625, this gives [0, 0.05, 0.2, 0.1].
        return new[] { 0.1 - (w + 0.1) / 2, 0.1 - (h + 0.04375) / 2, w + 0.1, h + 0.04375 };
    }

    [Fact]
    public void J17_SceneList_CreateOpenMarkDelete()
    {
        using var s = new Session();
        s.MakeGame("G17");
        // Creating a scene opens its editor at once.
        s.Run("OnClickScene", "OnClickCreateScene");
        Assert.Equal("Scenes/Make/SceneEdit", Top(s));
        s.Run("OnClickBackButton", "tap ScrollViewContent/1");
        Assert.Equal("Scenes/Make/SceneEdit", Top(s));
        // The holds on scene2 mark it as start, then as end; the row check below shows both
        // pointing at scene2.
        s.Run("OnClickBackButton", "hold ScrollViewContent/1", "OnClickMenuStartScene", "hold ScrollViewContent/1", "OnClickMenuEndScene");
        string scene2 = s.Rows("select id from scenes where name = 'scene2' and game_id = (select id from games where name = 'G17')");
        Assert.Equal(scene2 + "|" + scene2, s.Rows("select start_scene_id, end_scene_id from games where name = 'G17'"));
        // On an end scene, the menu offers to unmark it, and choosing that sets end_scene_id to
        // -1.
        Assert.Contains("終了シーンを解除", s.Run("hold ScrollViewContent/1"));
        s.Run("OnClickMenuEndScene");
        Assert.Equal("-1", s.Rows("select end_scene_id from games where name = 'G17'"));

        s.Run("hold ScrollViewContent/1", "OnClickMenuDelete", "SceneDeleteDialog.OnClickOk");
        // scene2 is the start scene, so its deletion is refused.
        Assert.Contains("開始シーンになっているため削除できません。", s.Screen);
        // scene1, the end scene, is deleted: the game has no end scene left.
        s.Run("ErrorDialog.OnClickOk", "hold ScrollViewContent/0", "OnClickMenuEndScene", "hold ScrollViewContent/0", "OnClickMenuDelete", "SceneDeleteDialog.OnClickOk");
        Assert.Equal("scene2", s.Rows("select name from scenes where game_id = (select id from games where name = 'G17')"));
        Assert.Equal("-1", s.Rows("select end_scene_id from games where name = 'G17'"));
        Assert.DoesNotContain("\"scene1\"", s.Screen);
    }

    /// <summary>
    /// Picks room.png from the gallery, saves it as image1, and picks that first cell as the
    /// background.
    /// </summary>
    static void SetBackground(Session s) => s.Run("OnClickSetBackgroundButton", "pick " + Room, "OnClickCameraRollButton",
        "OnClickImageDialogOk", "tap ScrollViewContent/0");

    [Fact]
    public void J18_SceneBackground_PickedImage()
    {
        using var s = new Session();
        OpenScene1(s, "G18");
        SetBackground(s);
        Assert.Matches("BackgroundImage sprite \\d+x\\d+", s.Screen);
        Assert.Equal(s.Rows("select id from images where name = 'image1' and game_id = 3"),
            s.Rows("select background_image_id from scenes where game_id = 3"));
    }

    [Fact]
    public void J19_ClickAreas_AddOverlapOpenMoveDelete()
    {
        using var s = new Session();
        OpenScene1(s, "G19");
        // A tap at the centre in event mode adds a click area and opens its editor.
        s.Run("mouse 540 960", "OnClickBackground");
        Assert.Equal("Scenes/Make/EventEdit", Top(s));
        // A tap at (560, 980) lands inside that area, so no second area is made and the scene
        // editor stays on top.
        s.Run("OnClickBackButton", "mouse 560 980", "OnClickBackground");
        Assert.Equal("Scenes/Make/SceneEdit", Top(s));
        const string areas = "scene_id = (select id from scenes where game_id = 3) and type = 0";
        Assert.Equal("1", s.Rows("select count(*) from events where " + areas));
        // 0.1 of the width is 108 pixels, and 108/1920 is 0.05625, so the area is 108 pixels
        // square and centred on the tap.
        Near(new[] { -0.05, -0.028125, 0.1, 0.05625 }, Rect(s, "events", areas));

        // A tap at (100, 100) adds the second area; EventArea/1 then opens it.
        s.Run("mouse 100 100", "OnClickBackground", "OnClickBackButton");
        s.Run("tap EventArea/1");
        Assert.Equal("Scenes/Make/EventEdit", Top(s));
        s.Run("OnClickBackButton");
        // a drag in the edit mode, or in the move mode on empty panel, changes nothing
        s.Run("drag Panel 540 960 648 1152", "OnClickChangeTapModeButton 0", "drag Panel 300 1500 408 1692", "OnClickChangeTapModeButton 0", "OnClickChangeTapModeButton 0");
        Near(new[] { -0.05, -0.028125, 0.1, 0.05625 }, Rect(s, "events", areas + " order by id limit 1"));
        // Only the first area, under the centre, moves and grows.
        Near(Drag(s, 0, 0.1, 0.05625), Rect(s, "events", areas + " order by id limit 1"));

        // Deletes the second area, leaving one area and one prefab.
        s.Run("hold EventArea/1", "DeleteDialog.OnClickOk");
        Assert.Equal("1", s.Rows("select count(*) from events where " + areas));
        Assert.Single(Regex.Matches(s.Screen, "EventImagePrefab"));
    }

    [Fact]
    public void J20_SceneImages_AddChangeMoveVisibleDeleteAndTapModes()
    {
        using var s = new Session();
        OpenScene1(s, "G20");
        SetBackground(s);
        // The background's sprite width, in pixels, used below.
        int bg = int.Parse(Regex.Match(s.Screen, "BackgroundImage sprite (\\d+)x").Groups[1].Value);
        Assert.Contains("\"画像:追加編集\"", s.Run("OnClickChangeTapModeButton 1"));
        s.Run("mouse 540 960", "OnClickBackground", "set TypeDropdown 1", "tap ScrollViewContent/0");
        const string si = "scene_id = (select id from scenes where game_id = 3)";
        // A new scene image is 45 background pixels wide, and its height is taken against a 16:9
        // height. For example, a 450-wide background gives w = 0.1 and h = 45/800 = 0.05625.
        double w = 45.0 / bg, h = 45.0 / (bg * 16.0 / 9.0);
        Near(new[] { -w / 2, -h / 2, w, h }, Rect(s, "scene_images", si));
        // The first type 1 cell is the image whose stored name this checks.
        Assert.Equal("0", s.Rows("select name from images where id = (select image_id from scene_images where " + si + ")"));

        // A tap on the scene image reopens the picker; cell 1 replaces its picture.
        s.Run("tap ImageArea/0", "set TypeDropdown 1", "tap ScrollViewContent/1");
        Assert.Equal("1", s.Rows("select name from images where id = (select image_id from scene_images where " + si + ")"));
        Near(Drag(s, 1, w, h), Rect(s, "scene_images", si));

        // The hold menu shows the visibility, and the toggle stores visible = 0.
        Assert.Contains("（表示）", s.Run("hold ImageArea/0"));
        Assert.Contains("（非表示）", s.Run("OnClickChangeVisibleSceneImageButton"));
        Assert.Equal("0", s.Rows("select visible from scene_images where " + si));

        // tapping the same mode cycles edit, move, scale; a tap outside edit adds nothing
        Assert.Contains("\"画像:移動\"", s.Run("OnClickCancelMenuSceneImage", "OnClickChangeTapModeButton 1"));
        s.Run("mouse 100 100", "OnClickBackground");
        Assert.Equal("1", s.Rows("select count(*) from scene_images where " + si));
        Assert.Contains("\"画像:拡大縮小\"", s.Run("OnClickChangeTapModeButton 1"));
        Assert.Contains("\"画像:追加編集\"", s.Run("OnClickChangeTapModeButton 1"));
        Assert.Contains("\"イベント:追加編集\"", s.Run("OnClickChangeTapModeButton 0"));

        // Back in image edit mode, a hold and delete removes the scene image.
        s.Run("OnClickChangeTapModeButton 1", "hold ImageArea/0", "OnClickDeleteSceneImageButton", "DeleteDialog.OnClickOk");
        Assert.Equal("0", s.Rows("select count(*) from scene_images where " + si));
    }

    [Fact]
    public void J20_SceneImageDelete_RefusedWhileShownOrChanged()
    {
        using var s = new Session();
        OpenScene1(s, "G20b");
        // an image part left without a picture, then a step that shows it
        s.Run("OnClickChangeTapModeButton 1", "mouse 540 960", "OnClickBackground", "OnClickBack");
        // Cell 7 adds a show-image step, and tapping ImageArea/0 points it at the image part.
        s.Run("OnClickSetStartEventButton", "OnClickAddEvent normal", "tap ScrollViewContent/7", "tap ImageArea/0", "OnClickBackButton");
        s.Run("hold ImageArea/0", "OnClickDeleteSceneImageButton", "DeleteDialog.OnClickOk");
        Assert.Contains("イベントで使用されているため、削除できません。", s.Screen);
        // the change-image step holds "sceneImageId:imageId"
        s.Run("OkDialog.OnClickOk", "OnClickSetStartEventButton", "hold ScrollViewContent/0", "DeleteDialog.OnClickOk",
            "OnClickAddEvent normal", "tap ScrollViewContent/9", "ChangeImageDialog.OnClickOk");
        // The image part has no picture yet, so the label shows "nothing".
        Assert.Contains("画像変更:nothing->0", s.Screen);
        s.Run("OnClickBackButton", "hold ImageArea/0", "OnClickDeleteSceneImageButton", "DeleteDialog.OnClickOk");
        Assert.Contains("イベントで使用されているため、削除できません。", s.Screen);
        // With the step removed, the deletion goes through and no dialog shows.
        s.Run("OkDialog.OnClickOk", "OnClickSetStartEventButton", "hold ScrollViewContent/0", "DeleteDialog.OnClickOk", "OnClickBackButton",
            "hold ImageArea/0", "OnClickDeleteSceneImageButton", "DeleteDialog.OnClickOk");
        Assert.DoesNotContain("OkDialog", s.Screen);
        Assert.Equal("0", s.Rows("select count(*) from scene_images where scene_id = (select id from scenes where game_id = 3)"));
    }

    [Fact]
    public void J21_MoveButtons_PickSameRefusedWayBackRemove()
    {
        using var s = new Session();
        s.MakeGame("G21");
        // Opening scene1's left button picker and choosing scene1 itself is refused.
        s.Run("OnClickScene", "OnClickCreateScene", "OnClickBackButton", "tap ScrollViewContent/0", "tap LeftButton", "tap ScrollViewContent/0");
        Assert.Contains("同じシーンには移動できません。", s.Screen);
        s.Run("ErrorDialog.OnClickOk", "tap ScrollViewContent/1");
        Assert.Contains("LeftButton\n", s.Screen);
        string s1 = s.Rows("select id from scenes where game_id = 3 and name = 'scene1'"), s2 = s.Rows("select id from scenes where game_id = 3 and name = 'scene2'");
        // The value of the move step in the event of the given type on scene from; "" when there
        // is none.
        string Move(string from, int type) => s.Rows($"select p.value from events e, processes p where p.event_id = e.id and e.scene_id = {from} and e.type = {type}");
        Assert.Equal(s2, Move(s1, 3));
        // Setting scene1's left button to scene2 also gives scene2 a right button (type 2) back to
        // scene1.
        Assert.Equal(s1, Move(s2, 2));

        s.Run("tap BottomButton", "tap ScrollViewContent/1");
        Assert.Equal(s2, Move(s1, 4));
        // The bottom button is set one way only: scene2 gets no type 4 event.
        Assert.Equal("", Move(s2, 4));

        s.Run("hold LeftButton", "DeleteDialog.OnClickOk");
        // A removed button stays shown at alpha 0.3, and its move step is gone.
        Assert.Contains("LeftButton alpha 0.3", s.Screen);
        Assert.Equal("", Move(s1, 3));
    }

    [Fact]
    public void J22_SceneStartEvent_Steps()
    {
        using var s = new Session();
        OpenScene1(s, "G22");
        // Cell 1 adds a message step, stored as type 1 with the text.
        s.Run("OnClickSetStartEventButton", "OnClickAddEvent normal", "tap ScrollViewContent/1", "set MessageInputField hello", "OnClickMessageDialogOk");
        Assert.Contains("\"メッセージ表示:hello\"", s.Screen);
        Assert.Equal("1|hello", s.Rows("select e.type, p.value from processes p, events e where e.id = p.event_id and p.game_id = 3"));
    }
}
