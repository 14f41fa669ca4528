// Stand-in for the AlroVia plug-in: the screens name its namespace and use nothing from it.
namespace AlroVia
{
}
