namespace MegabonkSteve;

internal static class McTerrain
{
    // The game's stage, 0-based; -1 outside a run.
    public static int Zone => GameManager.Instance != null ? GameManager.Instance.stage : -1;
}
