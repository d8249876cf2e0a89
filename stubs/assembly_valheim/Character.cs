// Stand-in for the game's creatures and players (Character).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public Vector3 m_moveDir;
    public float m_slipperySpeed = 1f;

    // On slippery ground the character turns to face its slide, which is zero while nothing is pressed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        Vector3 slide = m_moveDir * m_slipperySpeed;
        transform.rotation = Quaternion.LookRotation(slide);
    }

    public bool m_canSwim = true;
    public bool m_flying;
    public float m_swimDepth = 2f;
    // Stand-in state: tamed, ridden, and touching the ground since the last fixed update.
    public bool m_tamed;
    public bool m_haveRider;
    public bool m_groundContact;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public Collider m_lastGroundCollider;
    // Levels of the liquids the character is in; -10000 when none.
    public float m_waterLevel = -10000f;
    public float m_tarLevel = -10000f;
    public float m_liquidLevel = -10000f;
    // The ripples shown where the character meets the water.
    public GameObject[] m_waterEffects_instances;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
    }

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool HaveRider() => m_haveRider;
    public bool IsOnGround() => m_groundContact;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public float GetLiquidLevel() => m_liquidLevel;

    // Called by the liquid the character is in with that liquid's level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water) m_waterLevel = level;
        else m_tarLevel = level;
        m_liquidLevel = Mathf.Max(m_waterLevel, m_tarLevel);
    }

    // Finds what the character stands on, then updates its continuous effects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_groundContact = Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 0.2f,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        if (m_groundContact) m_lastGroundCollider = hit.collider;
        UpdateContinousEffects();
    }

    // Keeps the ripples at the water's surface around the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContinousEffects()
    {
        if (m_waterEffects_instances == null) return;
        Vector3 position = transform.position;
        foreach (GameObject ripple in m_waterEffects_instances)
            if (ripple != null) ripple.transform.position = new Vector3(position.x, m_waterLevel, position.z);
    }

    // Shows or hides the character's renderers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible;
    }
}
