using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of a game list: a local game in the make list, or a published game's header in the play
/// list.
/// </summary>
public class GameCell : MonoBehaviour
{
    public Text NameText;
    public Text CreatorText;
    public Text LikeText;
    public Image Thumbnail;

    private GameDm game;
    private GameHeaderDto header;
    private Texture2D tex;
    private Sprite sprite;

    public void SetGame(GameDm game)
    {
        this.game = game;
        NameText.text = game.GetName();
    }

    public GameDm GetGame()
    {
        return game;
    }

    /// <summary>
    /// gameName holds the game's name and its creator's name joined by "&lt;sbsep&gt;"; the
    /// thumbnail is the header's image file, downloaded from storage.
    /// </summary>
    public void SetGameHeader(FirebaseUtil fv, GameHeaderDto header)
    {
        this.header = header;
        var names = header.gameName.Split(new string[] { "<sbsep>" }, StringSplitOptions.None);
        NameText.text = names[0];
        CreatorText.text = "作成者:" + (names.Length > 1 ? names[1] : string.Empty);
        LikeText.text = "いいね:" + header.like;

        fv.DownloadImage(header.gameId, header.image.Split('/')[1], (Texture2D texture) =>
        {
            // ダウンロードに失敗したらサムネイルなし
            if (texture == null)
            {
                return;
            }
            tex = texture;
            sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
            Thumbnail.sprite = sprite;
        });
    }

    public GameHeaderDto GetGameHeader()
    {
        return header;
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
