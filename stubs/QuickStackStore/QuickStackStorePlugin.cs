// Stand-in for Quick Stack's plug-in class (QuickStackStore.QuickStackStorePlugin).
using BepInEx;

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack Store", "1.0.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
    }
}
