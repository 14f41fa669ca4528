using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A message with an OK button that closes it.
/// </summary>
public class AlertDialog : MonoBehaviour
{
    public Text MessageText;

    public void Open()
    {
        gameObject.SetActive(true);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    public void SetText(string text)
    {
        MessageText.text = text;
    }

    public void OnClickOk()
    {
        Close();
    }
}
