//IF分岐の条件の種類（Cond.CreateLabel、Process.judgeIfが読む語）
public class ConditionType {

	/// <summary>
	/// All four values are distinct strings, so a condition's type word names exactly one kind.
	/// </summary>
	public const string CONDITION_TYPE_FLAG = "flag";

	public const string CONDITION_TYPE_NUM = "num";

	public const string CONDITION_TYPE_HAS_ITEM = "has_item";

	public const string CONDITION_TYPE_USE_ITEM = "use_item";

}
