// Stand-in for AssetBundles.AssetBundleManager (Unity's AssetBundleManager, not available here): OptionsMenu only
// names the namespace (using AssetBundles;) and calls none of its members, so the class stays empty.
namespace AssetBundles
{
    public static class AssetBundleManager
    {
    }
}
