// Stand-in for the game's wear and tear of built pieces (WearNTear): the roof check and the snow drawn on a piece.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    private static readonly RaycastHit[] s_roofHits = new RaycastHit[128];

    public float m_roofCheckOffset = 0.5f;
    // 0 to 1; the snow shows above 0.25.
    public float m_snowBuildup;
    public Heightmap.Biome m_biome;
    // The snow drawn on the piece; its height is scaled with the build-up.
    public GameObject m_snow;

    private void Awake() => s_allInstances.Add(this);

    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    // Anything solid above the piece, other than its own colliders and leaky ones, counts as a roof; so does
    // anything the check starts inside.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRoof()
    {
        int n = Physics.SphereCastNonAlloc(transform.position + new Vector3(0f, m_roofCheckOffset, 0f), 0.1f, Vector3.up,
            s_roofHits, 100f, LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain"));
        for (int i = 0; i < n; i++)
        {
            Collider hit = s_roofHits[i].collider;
            if (Utils.IsAncestor(hit.transform, transform) || hit.gameObject.CompareTag("leaky")) continue;
            return true;
        }
        return false;
    }

    // Draws the snow for the current build-up: none up to 0.25, full height at 1. The build-up is only read.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSnowVisual()
    {
        if (m_snow == null) return;
        float height = Mathf.Max(0f, (m_snowBuildup - 0.25f) / 0.75f);
        m_snow.SetActive(height > 0f);
        m_snow.transform.localScale = new Vector3(1f, height, 1f);
    }
}
