// Stand-in for the game's Sign: a sign with a text the player writes on it.
using TMPro;
using UnityEngine;

public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public TMP_Text m_textWidget;
    public string m_name = "Sign";
    public string m_defaultText = "Sign";
    public int m_characterLimit = 50;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateText();
    }

    public string GetHoverText()
    {
        // Only the quoted text is shown here, while the game's Sign adds its name and the use
        // prompt when the player has access.
        return "\"" + GetText() + "\"";
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (TextInput.instance != null) TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;
    }

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_text, text);
        UpdateText();
    }

    public void UpdateText()
    {
        if (m_textWidget != null) m_textWidget.text = GetText();
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
