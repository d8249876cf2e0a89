// Stand-in for the game's utility functions (Utils).
public static class Utils
{
}
