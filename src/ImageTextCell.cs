using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of an image list: a thumbnail and a name. The screen owns the thumbnail's texture; the
/// cell frees only the sprite it made.
/// </summary>
public class ImageTextCell : MonoBehaviour
{
    public Text Text;
    public Image Thumbnail;
    public GameObject StartMark;
    public GameObject EndMark;
    public GameObject Frame;

    int id;
    bool selected;
    Sprite sprite;

    void Awake()
    {
        // 開始・終了マークと選択枠は非表示で始める
        StartMark.SetActive(false);
        EndMark.SetActive(false);
        Frame.SetActive(false);
    }

    public void SetParams(int id, string name, Texture2D thumbnail)
    {
        this.id = id;
        Text.text = name;
        if (thumbnail != null)
        {
            SetImage(thumbnail);
        }
    }

    public int GetId()
    {
        return id;
    }

    public void SetImage(Texture2D tex)
    {
        sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
        Thumbnail.sprite = sprite;
    }

    public bool IsSelected()
    {
        return selected;
    }

    public void SetSelected(bool flag)
    {
        selected = flag;
        Frame.SetActive(flag);
    }

    void OnDestroy()
    {
        if (sprite != null)
        {
            Destroy(sprite);
        }
    }
}
