/*
 * Runs a game's scripted event steps in two phases. MakeRunProcess resolves process ids against
 * RootDto, applies flag and counter changes at once, and evaluates IF_AND and IF_OR by splicing in
 * the children of passing branches. It stops at EXIT and returns the remaining visible steps in
 * order. Run then consumes that list from its front on GamePlayController until a MOVE or MESSAGE,
 * so the caller keeps the rest and calls Run again to continue.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

////////////////////////////////////////////
/// ゲーム - プロセス実行
/// Date 2020/07/31
/// LastUpdate 2020/08/!8
///////////////////////////////////////////

class Process
{   
    /// <summary>
    /// These numbers are compared with ProcessDto.type read from game JSON, so renumbering one
    /// changes how existing data is read.
    /// </summary>
    public const int MOVE = 1;
    public const int MESSAGE = 2;
    public const int FLAG = 3;
    public const int IF_AND = 4;
    public const int IF_OR = 5;
    public const int GET_ITEM = 6;
    public const int CHANGE_STATE = 7;
    public const int SHOW_IMAGE = 8;
    public const int HIDE_IMAGE = 9;
    public const int ADD_NUM = 10;
    public const int CLEAR_NUM = 11;
    public const int DELETE_ITEM = 12;
    public const int CHANGE_IMAGE = 13;
    public const int PLAY_SOUND = 14;
    public const int EXIT = 99;

    /// <summary>
    /// Display names per type code, looked up by ProcessListEntity; a new code needs an entry here
    /// or that lookup throws.
    /// </summary>
    public static Dictionary<int, string> Labels = new Dictionary<int, string>()
    {
        { MOVE, "移動" },
        { MESSAGE, "メッセージ表示" },
        { FLAG, "フラグ操作" },
        { IF_AND, "IF分岐(AND)" },
        { IF_OR, "IF分岐(OR)" },
        { GET_ITEM, "アイテム取得" },
        { CHANGE_STATE, "アイテム状態変更" },
        { SHOW_IMAGE, "画像表示" },
        { HIDE_IMAGE, "画像非表示" },
        { ADD_NUM, "数値加算" },
        { CLEAR_NUM, "数値リセット" },
        { DELETE_ITEM, "アイテム削除" },
        { CHANGE_IMAGE, "画像変更" },
        { PLAY_SOUND, "効果音再生" },
        { EXIT, "処理終了" }
    };


    GamePlayController gamePlayController;

    /// <summary>
    /// Shared across recursive MakeRunProcess calls and cleared only by a top-level call, so an
    /// EXIT inside an IF branch also stops the outer loops.
    /// </summary>
    bool exitFlag;

    public Process(GamePlayController gamePlayController)
    {
        this.gamePlayController = gamePlayController;
    }

    /// <summary>
    /// 指定した処理番号の処理を実行する
    /// </summary>
    /// <param name="data"></param>
    /// <param name="indices"></param>
    /// <param name="startFlag"></param>
    /// <returns></returns>
    public List<ProcessDto> MakeRunProcess(RootDto data, int[] indices, bool startFlag = true)
    {
        List<ProcessDto> list = new List<ProcessDto>();

        if (startFlag)
        {
            exitFlag = false;
        }

        // Output order follows indices, and a passing branch's children are inserted where its IF
        // stood.
        foreach (int index in indices)
        {
            if (exitFlag)
            {
                break;
            }

            // An id missing from data.processes gives null, and reading its type then throws
            // NullReferenceException.
            ProcessDto process = getProcessDto(data.processes, index);
            switch (process.type)
            {
                case FLAG: // フラグ操作
                    // Value is "flagId:t" or "flagId:f"; e.g. "3:t" sets flag 3 true, and anything
                    // other than "t" after the colon sets it false.
                    string[] values = process.value.Split(':');
                    gamePlayController.SetFlagBool(int.Parse(values[0]), values[1] == "t");
                    break;
                case ADD_NUM: // 数値加算
                    // Value is the counter id; e.g. counter 5 holding 2 becomes 3.
                    int flagNum = gamePlayController.GetFlagInt(int.Parse(process.value));
                    gamePlayController.SetFlagInt(int.Parse(process.value), (flagNum + 1));
                    break;
                case CLEAR_NUM: // 数値リセット
                    gamePlayController.SetFlagInt(int.Parse(process.value), 0);
                    break;
                case IF_AND:
                case IF_OR:
                    // 分岐
                    bool flag = false;
                    if (process.type == IF_AND)
                    {
                        // and
                        flag = judgeIf(data, process.value, true);
                    }
                    else
                    {
                        // or
                        flag = judgeIf(data, process.value, false);
                    }

                    if (flag)
                    {
                        // Children are expanded with startFlag false so that exitFlag is not reset
                        // partway through the run.
                        List<ProcessDto> childs = MakeRunProcess(data, process.children, false);
                        list.AddRange(childs);
                    }

                    break;
                case EXIT:
                    exitFlag = true;
                    break;
                default:
                    // MOVE, MESSAGE and the item, image and sound steps are deferred to Run;
                    // unknown types also land here, and Run ignores them.
                    list.Add(process);
                    break;
            }
        }

        return list;
    }

    public void Run(ref List<ProcessDto> processes)
    {
        // -1 is never passed on, because moveSceneFlag gates the MoveScene call.
        int moveSceneId = -1;
        bool moveSceneFlag = false;

        bool canPassFlag = false;

        while (processes.Count > 0)
        {
            // 先頭の処理から1つ取り出す
            ProcessDto data = processes[0];
            // Removing from the caller's list lets a later Run resume after a pause; e.g.
            // [SHOW_IMAGE, MESSAGE, GET_ITEM] shows the image and the message, then returns with
            // [GET_ITEM] left.
            processes.RemoveAt(0);

            switch (data.type)
            {
                case MOVE: // シーン移動
                    // MOVE also stops the loop, so steps after it stay in the list and the scene
                    // change happens after the loop.
                    moveSceneFlag = true;
                    moveSceneId = int.Parse(data.value);
                    canPassFlag = true;
                    break;
                case MESSAGE: // メッセージ表示
                    gamePlayController.ShowMessage(data.value);
                    canPassFlag = true;
                    break;
                case GET_ITEM: // アイテム取得
                    gamePlayController.GetItem(int.Parse(data.value));
                    break;
                case CHANGE_STATE: // 状態変更
                    gamePlayController.ChangeItemState(int.Parse(data.value));
                    break;
                case SHOW_IMAGE: // 画像を表示
                    gamePlayController.ShowImage(int.Parse(data.value));
                    break;
                case HIDE_IMAGE: // 画像を非表示
                    gamePlayController.HideImage(int.Parse(data.value));
                    break;
                case DELETE_ITEM: // アイテム削除
                    gamePlayController.DeleteItem(int.Parse(data.value));
                    break;
                case CHANGE_IMAGE: // 画像変更
                    // Value is "imageId:imageFileId"; e.g. "2:7" calls ChangeImage(2, 7).
                    string[] values = data.value.Split(':');
                    int imageId = int.Parse(values[0]);
                    int imageFileId = int.Parse(values[1]);
                    gamePlayController.ChangeImage(imageId, imageFileId);
                    break;
                case PLAY_SOUND: // 効果音再生
                    gamePlayController.PlaySound(data.value);
                    break;
                default:
                    break;
            }

            // Only MOVE and MESSAGE set this, so all other steps run back to back until one of
            // those or the end of the list.
            if (canPassFlag)
            {
                break;
            }
        }

        if (moveSceneFlag)
        {
            //  移動
            gamePlayController.MoveScene(moveSceneId);
        }
    }

    /// <summary>
    /// if判定
    /// </summary>
    /// <param name="data"></param>
    /// <param name="value"></param>
    /// <param name="and"></param>
    /// <returns></returns>
    bool judgeIf(RootDto data, string value, bool and)
    {
        List<bool> judgeList = new List<bool>();
        // Conditions are separated by single spaces, each "kind:argument", e.g. "flag:3=t",
        // "has_item:4", "use_item:4" or "num:2=5"; two spaces in a row make an empty condition
        // that counts as false.
        string[] judges = value.Split(' ');
        foreach (string judge in judges)
        {
            string[] judgeValue = judge.Split(':');

            bool flag = false;
            switch (judgeValue[0])
            {
                case "flag":
                    string[] flagValues = judgeValue[1].Split('=');
                    // getFlagDto returns null for an id absent from data.flags, and reading
                    // flagDto.id then throws NullReferenceException.
                    FlagDto flagDto = getFlagDto(data.flags, int.Parse(flagValues[0]));
                    bool nowValue = gamePlayController.GetFlagBool(flagDto.id);
                    // Only "t" and "f" can match; any other right side leaves the condition false.
                    if ((flagValues[1] == "t" && nowValue) || (flagValues[1] == "f" && !nowValue))
                    {
                        flag = true;
                    }
                    break;
                case "has_item":
                    int itemId = int.Parse(judgeValue[1]);
                    flag = gamePlayController.HasItem(itemId);
                    break;
                case "use_item":
                    itemId = int.Parse(judgeValue[1]);
                    flag = gamePlayController.IsUseItem(itemId);
                    break;
                case "num":
                    flagValues = judgeValue[1].Split('=');
                    flagDto = getFlagDto(data.flags, int.Parse(flagValues[0]));
                    int flagValue = gamePlayController.GetFlagInt(flagDto.id);
                    // Exact equality only; e.g. "num:2=5" is true only while counter 2 holds 5.
                    if (flagValue == int.Parse(flagValues[1]))
                    {
                        flag = true;
                    }
                    break;
                // Unknown kinds count as false, including the empty one produced by an empty
                // value.
                default:
                    break;
            }

            judgeList.Add(flag);
        }

        if (and)
        {
            // AND passes when no condition is false; with "" as the value, the single empty
            // condition is false, so both AND and OR fail.
            return !judgeList.Contains(false);
        }

        return judgeList.Contains(true);
    }

    /// <summary>
    /// Linear search that returns the first process with this id, or null; getFlagDto below does
    /// the same for flags.
    /// </summary>
    ProcessDto getProcessDto(ProcessDto[] processes, int id)
    {
        foreach (ProcessDto process in processes)
        {
            if (process.id == id)
            {
                return process;
            }
        }
        return null;
    }

    FlagDto getFlagDto(FlagDto[] flags, int id)
    {
        foreach (FlagDto flag in flags)
        {
            if (flag.id == id)
            {
                return flag;
            }
        }
        return null;
    }
}
