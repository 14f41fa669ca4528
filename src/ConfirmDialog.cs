using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A yes/no question. OK closes it and runs the after action; Cancel only closes it.
/// </summary>
public class ConfirmDialog : MonoBehaviour
{
    public Text MessageText;

    private System.Action afterAction;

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

    public void SetAfterAction(System.Action action)
    {
        afterAction = action;
    }

    public void OnClickOk()
    {
        Close();
        afterAction();
    }

    public void OnClickCancel()
    {
        Close();
    }
}
