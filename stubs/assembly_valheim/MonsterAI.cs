// Stand-in for the game's monster AI (MonsterAI).
public class MonsterAI : BaseAI
{
    public bool m_avoidLand;
}
