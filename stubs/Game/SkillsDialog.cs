// Stand-in for the game's SkillsDialog: the skills window, one element a skill.
using System.Collections.Generic;
using UnityEngine;

public class SkillsDialog : MonoBehaviour
{
    public List<GameObject> m_elements = new List<GameObject>();

    // Fills the window: one element a skill, its tooltip holding the skill's description.
    public void Setup(Player player)
    {
        foreach (GameObject element in m_elements) Destroy(element);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            GameObject element = new GameObject("SkillElement");
            element.transform.SetParent(transform, false);
            element.AddComponent<UITooltip>().m_text = skill.m_info.m_description;
            m_elements.Add(element);
        }
    }
}
