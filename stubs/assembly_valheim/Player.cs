// Stand-in for the game's player character (Player).
public class Player : Humanoid
{
    public static Player m_localPlayer;

    public override bool IsPlayer() => true;
    /// <summary>The local player has appeared in the world.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie) => m_localPlayer = this;

    public Skills m_skills = new Skills();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(transform.position);
        m_inventory.Save(pkg);
        m_skills.Save(pkg);
    }
}
