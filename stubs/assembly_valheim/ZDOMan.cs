// Stand-in for the game's network data object manager (ZDOMan).
public class ZDOMan
{
    public static ZDOMan instance;
}
