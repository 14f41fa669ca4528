/*
 * Catalog of built-in sound effects: each id maps to a label and a file name, ids keeps
 * registration order, and GetShared hands out one lazily created instance.
 */
using System.Collections.Generic;
using UnityEngine;


////////////////////////////////////////////
/// ゲーム - サウンド一覧
/// Date 2020/08/08
/// LastUpdate 2020/08/08
///////////////////////////////////////////
public class SoundList
{
    public List<string> ids;
    public Dictionary<string, Dictionary<string, string>> sounds;

    static SoundList shared;

    public SoundList()
    {
        ids = new List<string>();
        sounds = new Dictionary<string, Dictionary<string, string>>();
        add("doorOpen1", "ドアを開ける", "door-open1");
        add("keyIn1", "鍵を開ける", "key-in1");
        add("keyDrop1", "鍵を落とす", "key-drop1");
    }

    static public SoundList GetShared()
    {
        if (shared == null)
        {
            shared = new SoundList();
        }
        return shared;
    }

    void add(string id, string label, string fileName)
    {
        Dictionary<string, string> dic = new Dictionary<string, string>() {
            { "label", label },
            { "fileName", fileName }
        };
        // Dictionary.Add throws on a duplicate id before ids is touched, so the two collections
        // stay in step.
        sounds.Add(id, dic);
        ids.Add(id);
    }
}
