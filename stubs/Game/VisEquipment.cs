// Stand-in for the game's VisEquipment: the items a character shows in its hands and on its back.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
    public int m_leftBackItem;
    public int m_leftBackItemVariant;
    public int m_leftBackItemQuality;
    public int m_rightBackItem;
    public int m_rightBackItemQuality;

    public void SetLeftBackItem(int hash, int variant, int quality)
    {
        m_leftBackItem = hash;
        m_leftBackItemVariant = variant;
        m_leftBackItemQuality = quality;
    }

    public void SetRightBackItem(int hash, int quality)
    {
        m_rightBackItem = hash;
        m_rightBackItemQuality = quality;
    }

    public void UpdateLodgroup()
    {
    }
}
