/*
 * Drives the maker's image and sound screens through a Session by named presses, taps, holds and
 * picks. It checks the printed screen text, the database rows and the image files on disk. Each
 * test starts from a fresh Session and makes one game, which the queries reach as game_id 3 after
 * the two samples. Images are listed by the TypeDropdown value. Deleting an image is shown to be
 * refused while a scene background, an item state, a scene image or a step still points at it, and
 * to remove both the row and its file otherwise.
 */
using System.IO;
using System.Linq;
using Xunit;

public class ImageSoundTests
{
    /// <summary>
    /// The error text shown when a referenced image is deleted; several tests build the expected
    /// MessageText line from it.
    /// </summary>
    const string InUse = "既に使用されているため、削除できません。";

    /// <summary>
    /// Turns a stored images.path, which is relative, into its file under the session's prodimages
    /// folder. For example "3/image7.jpg" becomes Data/prodimages/3/image7.jpg.
    /// </summary>
    static string File(Session s, string path) => Path.Combine(s.Data, "prodimages", path);

    [Fact]
    public void J30_Images_ListByTypePickDelete()
    {
        using var s = new Session();
        s.MakeGame("G");
        // Shoots two camera images into the type 0 list, named image1 and image2.
        s.Run("OnClickImage", "OnClickCreateImage", "OnClickShootButton", "OnClickCreateImage", "OnClickShootButton");
        // The type 2 list has no cells at this point, and the type 1 list shows its create button
        // disabled.
        Assert.DoesNotContain("ImageTextCellPrefab", s.Run("set TypeDropdown 2"));
        Assert.Contains("CreateButton (disabled)", s.Run("set TypeDropdown 1"));
        s.Run("set TypeDropdown 0");
        Assert.Contains("Text \"image1\"", s.Screen);
        Assert.Contains("Text \"image2\"", s.Screen);
        // シーンの背景に選ぶ
        s.Run("OnClickBack", "OnClickScene", "tap ScrollViewContent/0", "OnClickSetBackgroundButton");
        Assert.Contains("TitleText \"画像選択\"", s.Screen);
        // Picking cell 0 in the picker sets image1 as scene1's 640x480 background, which the
        // background_image_id check below confirms.
        Assert.Contains("BackgroundImage sprite 640x480", s.Run("tap ScrollViewContent/0"));
        // Ordered by id, so ids[0] is image1 and ids[1] is image2; image2's path is read now
        // because its row is gone by the end.
        var ids = s.Query("select id, path from images where game_id = 3 and type = 0 order by id").Rows;
        Assert.Equal(ids[0]["id"], s.Query("select background_image_id from scenes where game_id = 3").Rows[0]["background_image_id"]);
        // The hold is on image1, which is the background, so the OK that follows is refused with
        // the InUse error.
        s.Run("OnClickBackButton", "OnClickBackButton", "OnClickImage", "hold ScrollViewContent/0");
        Assert.Contains("MessageText \"削除しますか？\"", s.Screen);
        Assert.Contains("MessageText \"" + InUse + "\"", s.Run("DeleteDialog.OnClickOk"));
        // image2 is referenced nowhere, so its deletion goes through, and both its row and its
        // file go.
        s.Run("ErrorDialog.OnClickOk", "hold ScrollViewContent/1", "DeleteDialog.OnClickOk");
        Assert.DoesNotContain("image2", s.Screen);
        // type < 3 limits the count to the three list types that the dropdown shows.
        Assert.Equal("image1", s.Rows("select name from images where game_id = 3 and type < 3"));
        Assert.False(System.IO.File.Exists(File(s, (string)ids[1]["path"])));
    }

    [Fact]
    public void J31_Images_GalleryImportRotateSaveCancel()
    {
        using var s = new Session();
        var pic = Path.Combine(s.Data, "pic.jpg");
        // A 200x100 JPEG written into the data folder, for the "pick" command to hand to the
        // gallery button.
        System.IO.File.WriteAllBytes(pic, new UnityEngine.Texture2D(200, 100).EncodeToJPG());
        s.MakeGame("G");
        s.Run("OnClickImage", "pick " + pic, "OnClickCameraRollButton");
        // 短辺579に縮めてシーンの型紙(450x579)の比で中央を切り抜く
        Assert.Contains("ImageDialog", s.Screen);
        // Scaled to a short side of 579, the source is 1158x579, and the centre crop at 450:579
        // gives 450x579. After rotating, the source is taller than wide, so the width stays 579
        // and the height becomes about 579×579/450, which the test expects as 744.
        Assert.Contains("CameraRollImage sprite 450x579", s.Screen);
        Assert.Contains("CameraRollImage sprite 579x744", s.Run("OnClickImageDialogRotate"));
        s.Run("OnClickImageDialogOk");
        Assert.DoesNotContain("ImageDialog", s.Screen);
        // The dialog closes, and the list thumbnail keeps the rotated 579x744 size.
        Assert.Contains("Thumbnail sprite 579x744", s.Screen);
        var path = (string)s.Query("select path from images where game_id = 3 and type = 0 and name = 'image1'").Rows[0]["path"];
        Assert.True(System.IO.File.Exists(File(s, path)));
        // Saving leaves no temporary file under cache.
        Assert.False(System.IO.File.Exists(Path.Combine(s.Data, "cache", "tmpimage")));
        // アイテムは正方形に切り抜き、キャンセルでは何も増えない
        s.Run("set TypeDropdown 2", "pick " + pic, "OnClickCameraRollButton");
        Assert.Contains("CameraRollImage sprite 579x579", s.Screen);
        s.Run("OnClickImageDialogCancel");
        Assert.DoesNotContain("ImageDialog", s.Screen);
        // キャンセル後に選び直しても一時ファイルは開いたままではない
        Assert.Contains("CameraRollImage sprite 579x579", s.Run("pick " + pic, "OnClickCameraRollButton"));
        s.Run("OnClickImageDialogCancel");
        // Only the first, saved pick made a row; the two cancels add nothing.
        Assert.Equal("1", s.Rows("select count(*) from images where game_id = 3 and type < 3"));
    }

    [Fact]
    public void J32_ImageEdit_CropIntoNewImage()
    {
        using var s = new Session();
        s.MakeGame("G");
        // Makes one type 0 image and taps it to open its sub-menu.
        s.Run("OnClickImage", "OnClickCreateImage", "OnClickShootButton", "tap ScrollViewContent/0");
        Assert.Contains("SubButtonArea", s.Screen);
        Assert.Contains("SrcImage sprite 640x480", s.Run("OnClickEditImage"));
        // The crop button saves and leaves the ImageEdit screen.
        s.Run("OnClickCropButton");
        Assert.DoesNotContain("[Scenes/Make/ImageEdit]", s.Screen);
        // The crop lands in type 1, named image2, because the name numbering goes on from the type
        // 0 image1.
        var row = s.Query("select name, path from images where game_id = 3 and type = 1").Rows.Single();
        Assert.Equal("image2", row["name"]);
        Assert.True(System.IO.File.Exists(File(s, (string)row["path"])));
        // 900x900 の表示上、中央の 300x300 の枠 = 640x480 の 1/3
        Assert.Contains("Thumbnail sprite 213x160", s.Run("set TypeDropdown 1"));
    }

    [Fact]
    public void J33_CameraTest_PhotoAsNewImage()
    {
        using var s = new Session();
        s.MakeGame("G");
        // For type 2, create opens the camera screen with a 640x480 live texture.
        s.Run("OnClickImage", "set TypeDropdown 2", "OnClickCreateImage");
        Assert.Contains("CameraImage texture 640x480", s.Screen);
        // Back leaves without saving; the second create then shoot saves the photo.
        s.Run("OnClickBackButton", "OnClickCreateImage", "OnClickShootButton");
        Assert.DoesNotContain("[Scenes/Make/CameraTest]", s.Screen);
        Assert.Contains("Thumbnail sprite 640x480", s.Screen);
        var row = s.Query("select id, name, path from images where game_id = 3 and type = 2").Rows.Single();
        Assert.Equal("image1", row["name"]);
        // The path is the game id folder plus the image's own id, so id 7 would give
        // "3/image7.jpg".
        Assert.Equal($"3/image{row["id"]}.jpg", row["path"]);
        Assert.True(System.IO.File.Exists(File(s, (string)row["path"])));
    }

    [Fact]
    public void J34_Sounds_ListPreviewPick()
    {
        using var s = new Session();
        s.MakeGame("G");
        // Cell 12 of the step list adds a sound step, which opens the sound list that the asserts
        // below read.
        s.Run("OnClickScene", "tap ScrollViewContent/0", "OnClickSetStartEventButton", "OnClickAddEvent normal", "tap ScrollViewContent/12");
        Assert.Contains("Text \"ドアを開ける\"", s.Screen);
        Assert.Contains("Text \"鍵を落とす\"", s.Screen);
        // With PlayToggle on, a tap plays the sound and stays on SoundSelect.
        s.Run("set PlayToggle on", "tap ScrollViewContent/1");
        Assert.Contains("play sound: key-in1", s.Screen);
        Assert.Contains("[Scenes/Make/SoundSelect]", s.Screen);
        // With PlayToggle off, a tap picks the sound and returns with the step's label.
        s.Run("set PlayToggle off", "tap ScrollViewContent/2");
        Assert.DoesNotContain("[Scenes/Make/SoundSelect]", s.Screen);
        Assert.Contains("Text \"効果音再生:鍵を落とす\"", s.Screen);
        // Rows joins columns with "|", so this is type 14 holding the sound's key.
        Assert.Equal("14|keyDrop1", s.Rows("select type, value from processes where game_id = 3"));
    }

    [Fact]
    public void Images_DeleteRefusedWhileUsed_SceneImageByAHideStep()
    {
        using var s = new Session();
        s.MakeGame("G");
        // image1 背景, image2 シーン画像, image3 画像変更の変更後, image4 アイテム状態, image5 未使用
        s.Run("OnClickImage", "OnClickCreateImage", "OnClickShootButton", "tap ScrollViewContent/0", "OnClickEditImage", "OnClickCropButton",
            "tap ScrollViewContent/0", "OnClickEditImage", "OnClickCropButton",
            "set TypeDropdown 2", "OnClickCreateImage", "OnClickShootButton", "OnClickCreateImage", "OnClickShootButton", "OnClickBack");
        // The new item's state takes the first type 2 cell, image4.
        s.Run("OnClickItem", "OnClickCreateItem", "OnClickSetItemImageButton", "tap ScrollViewContent/0", "OnClickBackButton", "OnClickBackButton");
        // Sets image1 as the background and switches the tap mode to images.
        s.Run("OnClickScene", "tap ScrollViewContent/0", "OnClickSetBackgroundButton", "tap ScrollViewContent/0", "OnClickChangeTapModeButton 1");
        // Each tap at a point adds a scene image and takes the picker's first cell, giving two
        // scene images.
        foreach (var xy in new[] { "200 400", "800 1500" })
            s.Run("mouse " + xy, "OnClickBackground", "tap ScrollViewContent/0");
        s.Run("OnClickBackButton", "OnClickBackButton");
        // 画像表示と画像変更のシーン画像は SceneTests が見る: ここでは画像非表示の手順だけが使うシーン画像
        FlagItemTests.AddStep(s, 8, "tap ImageArea/0");   // 画像非表示
        // Cell 9 adds a change step (type 13) from the second scene image to the second image,
        // image3.
        FlagItemTests.AddStep(s, 9, "set ChangeImageDialog/SceneImageDropdown 1", "set ChangeImageDialog/ImageDropdown 1", "ChangeImageDialog.OnClickOk");
        var si = s.Query("select id from scene_images where scene_id in (select id from scenes where game_id = 3) order by id").Rows.Select(r => r["id"]).ToList();
        var image3 = s.Query("select id from images where game_id = 3 and name = 'image3'").Rows[0]["id"];
        // A hide step holds the scene image id, and a change step holds "sceneImageId:imageId".
        Assert.Equal($"9|{si[0]},13|{si[1]}:{image3}", s.Rows("select type, value from processes where game_id = 3 and type > 1 order by id"));
        // The first scene image is used only by the hide step, and its deletion is still refused.
        s.Run("OnClickScene", "tap ScrollViewContent/0", "OnClickChangeTapModeButton 1", "hold ImageArea/0", "OnClickDeleteSceneImageButton", "DeleteDialog.OnClickOk");
        Assert.Contains("MessageText \"イベントで使用されているため、削除できません。\"", s.Screen);
        s.Run("OnClickBackButton", "OnClickBackButton", "OnClickImage");
        // The pairs hit image2 (a scene image), image3 (the change target) and image4 (the item
        // state); each is refused.
        foreach (var (type, row) in new[] { (1, 0), (1, 1), (2, 0) }) {
            Assert.Contains("MessageText \"" + InUse + "\"", s.Run("set TypeDropdown " + type, "hold ScrollViewContent/" + row, "DeleteDialog.OnClickOk"));
            s.Run("ErrorDialog.OnClickOk");
        }
        // Type 2 row 1 is image5, which nothing uses, so it is deleted.
        s.Run("hold ScrollViewContent/1", "DeleteDialog.OnClickOk");
        Assert.Equal("image1,image2,image3,image4", s.Rows("select name from images where game_id = 3 and type < 3 order by id"));
    }
}
