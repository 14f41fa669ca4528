using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of a text list. Index is what the screen puts there (a row position or a record id), and
/// Frame marks the selected row.
/// </summary>
public class TextCell : MonoBehaviour
{
    public Text Text;
    public int Index;
    public GameObject Frame;

    void Awake()
    {
        // 選択枠は非表示で始める
        Frame.SetActive(false);
    }
}
