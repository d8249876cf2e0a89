// Stand-in for the game's zone system (ZoneSystem).
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    // The height of the terrain under a point; 0 where there is none.
    public float GetGroundHeight(Vector3 point) =>
        Physics.Raycast(new Vector3(point.x, 10000f, point.z), Vector3.down, out RaycastHit hit, 20000f,
            LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore) ? hit.point.y : 0f;
}
