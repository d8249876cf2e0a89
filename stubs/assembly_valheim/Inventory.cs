// Stand-in for the game's inventory (Inventory).
public class Inventory
{
}
