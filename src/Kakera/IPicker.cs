/*
 * Platform image-picker contract: show a picker with a title, an output file name and a size
 * limit.
 */
namespace Kakera
{
    internal interface IPicker
    {
        void Show(string title, string outputFileName, int maxSize);
    }
}
