// Stand-in for the AlroVia plug-in: the screens name its namespace and use nothing from it.
// A namespace needs one type to exist in the assembly.
namespace AlroVia
{
    internal static class Placeholder
    {
    }
}
