// Stand-in for ModestTree.Assert (ModestTree helpers from Zenject, not available here): the game's files only
// name the namespace (using ModestTree;) and call none of its helpers, so the class stays empty.
namespace ModestTree
{
    public static class Assert
    {
    }
}
