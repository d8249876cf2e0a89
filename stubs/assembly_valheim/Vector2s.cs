// Stand-in for the game's small integer 2D vector (Vector2s).
public struct Vector2s
{
}
