// Stand-in for the game's PieceTable: the pieces a build tool (hammer, hoe, cultivator) offers.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill;
}
