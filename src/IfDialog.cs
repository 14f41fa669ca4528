using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds one IF condition in the format Cond.CreateLabel and Process.judgeIf read: "flag:ID=t|f",
/// "num:ID=N", "use_item:ID" or "has_item:ID". The subject is a flag (ON/OFF), a counter (0 to 99)
/// or an item (using/holding), chosen through the flag or item picker; Dropdown3's position is
/// Cond's value index.
/// </summary>
public class IfDialog : MonoBehaviour
{
    private const int SELECT_FLAG = 0;
    private const int SELECT_ITEM = 1;

    public Text SubjectText;
    public Dropdown Dropdown3;

    public System.Action<string> OnClickOk;
    public System.Action OnSelectFlag;
    public System.Action OnSelectItem;

    private FlagDm flag;
    private ItemDm item;
    // どちらのピッカーを開いたか
    private int selectType;

    /// <summary>
    /// Opens with no subject chosen.
    /// </summary>
    public void Open()
    {
        flag = null;
        item = null;
        SubjectText.text = "未選択";
        Dropdown3.ClearOptions();
        gameObject.SetActive(true);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    public void SetFlag(FlagDm flag)
    {
        this.flag = flag;
        item = null;
        SubjectText.text = "フラグ:" + flag.GetName();
        var labels = new List<string>();
        if (flag.GetFlagType() == FlagDm.FlagBool)
        {
            labels.Add("ON");
            labels.Add("OFF");
        }
        else
        {
            for (var i = 0; i < 100; i++)
            {
                labels.Add(i.ToString());
            }
        }
        setOptions(labels);
    }

    public void SetItem(ItemDm item)
    {
        this.item = item;
        flag = null;
        SubjectText.text = "アイテム:" + item.GetName();
        setOptions(new List<string>() { "使っている", "持っている" });
    }

    /// <summary>
    /// Takes the id the picker opened by OnClickSelectFlag or OnClickSelectItem returns.
    /// </summary>
    public void SetSelectedId(int id)
    {
        if (selectType == SELECT_FLAG)
        {
            SetFlag(FlagDm.GetFlag(id));
        }
        else
        {
            SetItem(ItemDm.GetItem(id));
        }
    }

    public void OnClickSelectFlag()
    {
        selectType = SELECT_FLAG;
        OnSelectFlag();
    }

    public void OnClickSelectItem()
    {
        selectType = SELECT_ITEM;
        OnSelectItem();
    }

    public void OnClickOkButton()
    {
        string value;
        if (flag != null)
        {
            if (flag.GetFlagType() == FlagDm.FlagBool)
            {
                value = "flag:" + flag.GetId() + "=" + (Dropdown3.value == 0 ? "t" : "f");
            }
            else
            {
                value = "num:" + flag.GetId() + "=" + Dropdown3.value;
            }
        }
        else if (item != null)
        {
            value = (Dropdown3.value == 0 ? "use_item:" : "has_item:") + item.GetId();
        }
        else
        {
            // 対象が未選択なら何もしない
            return;
        }
        Close();
        OnClickOk(value);
    }

    public void OnClickCancel()
    {
        Close();
    }

    void setOptions(List<string> labels)
    {
        var options = new List<Dropdown.OptionData>();
        foreach (var label in labels)
        {
            options.Add(new Dropdown.OptionData(label));
        }
        Dropdown3.ClearOptions();
        Dropdown3.AddOptions(options);
        Dropdown3.value = 0;
    }
}
