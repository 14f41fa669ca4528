using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Base of the list and edit screens. Textures and sprites made at run time are kept in tex2ds and
/// sprites so that destroyTex2dsAndSprites can free them on a redraw or on destroy.
/// </summary>
public class BaseController : MonoBehaviour
{
    public Text TitleText;
    public Image TitleBar;

    protected List<Texture2D> tex2ds = new List<Texture2D>();
    protected List<Sprite> sprites = new List<Sprite>();

    protected void destroyTex2dsAndSprites()
    {
        foreach (var sprite in sprites)
        {
            Destroy(sprite);
        }
        foreach (var tex in tex2ds)
        {
            Destroy(tex);
        }
        sprites.Clear();
        tex2ds.Clear();
    }

    /// <summary>
    /// Sets the screen's title and the colour of its bar; r, g and b run from 0 to 255 (select modes
    /// use 0, 128, 255).
    /// </summary>
    public void ChangeTitle(string title, int r, int g, int b)
    {
        TitleText.text = title;
        TitleBar.color = new Color(r / 255f, g / 255f, b / 255f);
    }
}
