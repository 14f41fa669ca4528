/// <summary>
/// Contract with a single parameterless void method that returns nothing.
/// </summary>
public interface IBackDoNothing{
void BackDoNothing();
}
