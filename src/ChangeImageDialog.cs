/*
 * Builds the CHANGE_IMAGE choice from two dropdowns. One lists the scene images of the scene that
 * the loaded EventSelectController edits; the other lists the game's scene-part images. Each
 * dropdown has a parallel id list, so a dropdown index maps back to an id. Open must run before OK
 * so the lists are filled. SetAfterAction must also be called first, because OnClickOk calls the
 * stored action whenever both lists have entries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Picks a scene image of the scene being edited and the image to show in its place, giving the
/// CHANGE_IMAGE value "sceneImageId:imageId". The images offered are the game's scene parts (types 1
/// and 3).
/// </summary>
public class ChangeImageDialog : MonoBehaviour
{
    public Dropdown SceneImageDropdown;
    public Dropdown ImageDropdown;

    private System.Action<string> afterAction;
    private List<int> sceneImageIds = new List<int>();
    private List<int> imageIds = new List<int>();

    /// <summary>
    /// value is "sceneImageId:imageId" to preselect both, or empty.
    /// </summary>
    public void Open(string value)
    {
        // The scene and game come from whichever EventSelectController is loaded, so the dialog
        // works only while that screen is open.
        var controller = FindObjectOfType<EventSelectController>();

        sceneImageIds.Clear();
        var sceneImageOptions = new List<Dropdown.OptionData>();
        foreach (var sceneImage in SceneImageDm.GetSceneImages(controller.GetScene().GetId()))
        {
            sceneImageIds.Add(sceneImage.GetId());
            // A scene image whose image id is -1 has no image to name, so it gets this fixed label
            // instead.
            var label = "画像未設定";
            if (sceneImage.GetImageId() != -1)
            {
                label = ImageDm.GetImage(sceneImage.GetImageId()).GetName();
            }
            sceneImageOptions.Add(new Dropdown.OptionData(label));
        }

        imageIds.Clear();
        var imageOptions = new List<Dropdown.OptionData>();
        var gameId = controller.GetGame().GetId();
        var images = ImageDm.GetImagesInGame(gameId, ImageDm.TYPE_SCENE_PART);
        // Plain scene parts come first and default scene parts after them, so imageIds and the
        // options follow that same order.
        images.AddRange(ImageDm.GetImagesInGame(gameId, ImageDm.TYPE_SCENE_PART_DEFAULT));
        foreach (var image in images)
        {
            imageIds.Add(image.GetId());
            imageOptions.Add(new Dropdown.OptionData(image.GetName()));
        }

        SceneImageDropdown.ClearOptions();
        SceneImageDropdown.AddOptions(sceneImageOptions);
        // Both dropdowns are reset to their first option before any preselection, so an empty
        // value always opens on the first entries.
        SceneImageDropdown.value = 0;
        ImageDropdown.ClearOptions();
        ImageDropdown.AddOptions(imageOptions);
        ImageDropdown.value = 0;

        if (value != string.Empty)
        {
            var ids = value.Split(':');
            // An id that is not in the list gives IndexOf -1, which Max turns into 0. For example,
            // "5:9" with scene image 5 at index 2 and image 9 missing selects 2 and 0. A part that
            // is not a number makes int.Parse throw.
            SceneImageDropdown.value = System.Math.Max(sceneImageIds.IndexOf(int.Parse(ids[0])), 0);
            ImageDropdown.value = System.Math.Max(imageIds.IndexOf(int.Parse(ids[1])), 0);
        }

        gameObject.SetActive(true);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    public void SetAfterAction(System.Action<string> action)
    {
        afterAction = action;
    }

    public void OnClickOk()
    {
        // 選べるものがなければ何もしない
        if (sceneImageIds.Count == 0 || imageIds.Count == 0)
        {
            return;
        }
        Close();
        // The ids are read back through the selected indexes. Scene image 12 and image 30 give
        // "12:30".
        afterAction(sceneImageIds[SceneImageDropdown.value] + ":" + imageIds[ImageDropdown.value]);
    }

    public void OnClickCancel()
    {
        Close();
    }
}
