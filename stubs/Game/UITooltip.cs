// Stand-in for the game's UITooltip: the hover tooltip of a UI element; the shown tooltip object is static.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public static GameObject m_tooltip;

    public string m_text = "";
    public string m_topic = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }

    // Opens the one shown tooltip for this element (stand-in: a plain object named after the topic).
    public void OnHoverStart(GameObject go)
    {
        HideTooltip();
        m_tooltip = new GameObject("UITooltip " + m_topic);
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
    }
}
