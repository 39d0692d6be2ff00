// Stand-in for the game's ZoneSystem: the ground height under a point, by a downward ray onto the terrain.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    void Awake() { instance = this; }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetGroundHeight(Vector3 p)
    {
        Vector3 from = new Vector3(p.x, 10000f, p.z);
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 20000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return 0f;
    }
}
