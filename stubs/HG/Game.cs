// Stand-in for the game's HG utility library: src only imports the namespace.
namespace HG
{
    /// <summary>Empty: the plugin imports HG but calls nothing in it.</summary>
    public static class ArrayUtils { }
}
