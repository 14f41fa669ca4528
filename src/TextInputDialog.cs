using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A message with a text field. OK closes it and hands the text to the after action; Cancel only
/// closes it.
/// </summary>
public class TextInputDialog : MonoBehaviour
{
    public Text MessageText;
    public InputField InputField;

    private System.Action<string> afterAction;

    public void Open()
    {
        InputField.text = string.Empty;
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

    public void SetMaxSize(int size)
    {
        InputField.characterLimit = size;
    }

    public void SetInputField(string text)
    {
        InputField.text = text;
    }

    public void SetAfterAction(System.Action<string> action)
    {
        afterAction = action;
    }

    public void OnClickOk()
    {
        Close();
        afterAction(InputField.text);
    }

    public void OnClickCancel()
    {
        Close();
    }
}
