// Stand-in for the game's kinds of liquid (LiquidType).
public enum LiquidType
{
    Water,
    Tar,
}
