// Stand-in for the game's humanoid creatures (Humanoid).
public class Humanoid : Character
{
}
