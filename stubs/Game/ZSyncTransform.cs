// Stands in for the game's ZSyncTransform: the owner writes the object's position and rotation to its ZDO.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_wasOwner;
    public Vector3 m_positionCached;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) OwnerSync();
        m_wasOwner = m_nview.IsOwner();
    }

    public void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
        m_positionCached = transform.position;
    }
}
