using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A scene image placed on a scene: shows its record's image on this object's Image and frees the
/// texture and sprite on destroy. FrameImage outlines it in the editor.
/// </summary>
public class SceneImage : MonoBehaviour
{
  public GameObject FrameImage;

  private SceneImageDm sceneImage;
  private Texture2D tex;
  private Sprite sprite;

  public void SetSceneImage(SceneImageDm sceneImage)
  {
    this.sceneImage = sceneImage;
    // -1 means no image has been chosen yet, so nothing is shown.
    if (sceneImage.GetImageId() == -1)
    {
      return;
    }
    tex = ImageUtil.ReadFile(ImageDm.GetImage(sceneImage.GetImageId()).GetPath());
    sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
    GetComponent<Image>().sprite = sprite;
  }

  public SceneImageDm GetSceneImage()
  {
    return sceneImage;
  }

  void OnDestroy()
  {
    if (sprite != null)
    {
      Destroy(sprite);
    }
    if (tex != null)
    {
      Destroy(tex);
    }
  }
}
