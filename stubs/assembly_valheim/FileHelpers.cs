// Stand-in for the game's file helpers (FileHelpers); the save timing only looks up its assembly.
public static class FileHelpers
{
}
