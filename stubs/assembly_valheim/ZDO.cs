// Stand-in for the game's network data object (ZDO).
public class ZDO
{
}
