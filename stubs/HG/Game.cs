// Stand-in for the game's HG utility library: src only imports the namespace.
namespace HG
{
    public static class ArrayUtils { }
}
