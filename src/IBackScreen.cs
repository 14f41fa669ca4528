/// <summary>
/// Contract with one method that receives an integer id and returns nothing.
/// </summary>
public interface IBackScreen{
  void BackedProcess(int id);
}
