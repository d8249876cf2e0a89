// Stand-in for the AzuExtendedPlayerInventory mod's character preview (AzuEPI.Game.PlayerPreview).
namespace AzuEPI.Game.PlayerPreview
{
    public static class PlayerPreviewManager
    {
        // Counters of calls and of rebuilds, for the tests.
        public static int Calls;
        public static int Refreshes;

        // Rebuilds the preview of the local player's gear, if there is a local player.
        public static void TryRefresh()
        {
            Calls++;
            if (Player.m_localPlayer == null) return;
            Refreshes++;
        }
    }

    // Runs after every Humanoid.EquipItem.
    public static class PreviewInstantRefresh_EquipItem
    {
        static void Postfix() => PlayerPreviewManager.TryRefresh();
    }

    // Runs after every Humanoid.UnequipItem.
    public static class PreviewInstantRefresh_UnequipItem
    {
        static void Postfix() => PlayerPreviewManager.TryRefresh();
    }
}
