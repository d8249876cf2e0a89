// Stand-in for the game's player character (Player).
public class Player : Humanoid
{
    public static Player m_localPlayer;

    public override bool IsPlayer() => true;
}
