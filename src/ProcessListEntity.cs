////////////////////////////////////////////
/// ゲーム - プロセス一覧
/// Date 2020/07/31
/// LastUpdate 2020/08/!8
///////////////////////////////////////////

public class ProcessListEntity
{
    int processNum;
    string label;
    int type;

    /// <summary>
    /// processNum must be a key of Process.Labels, because the label is looked up here; an unknown
    /// code, including the default -1, throws KeyNotFoundException.
    /// </summary>
    public ProcessListEntity(int processNum = -1, int viewType = -1)
    {
        this.processNum = processNum;
        this.label = Process.Labels[processNum];
        // viewType is stored as given, separate from processNum.
        this.type = viewType;
    }

    public int GetProcessNum()
    {
        return processNum;
    }

    public string GetLabel()
    {
        return label;
    }

    public int GetViewType()
    {
        return type;
    }
}
