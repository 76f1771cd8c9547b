// Stand-in for the game's TextInput: the dialog where a text for a sign, portal or container is typed.
using TMPro;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_InputField m_inputField;
    public TextReceiver m_queuedSign;

    public void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_queuedSign != null;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        if (m_panel != null) m_panel.SetActive(true);
        if (m_inputField != null) m_inputField.text = sign.GetText();
    }

    // Enter confirms the typed text, Escape cancels.
    public void Update()
    {
        if (!IsVisible()) return;
        if (ZInput.GetKeyDown(KeyCode.Return)) OnEnter();
        else if (ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }

    // The typed text goes to the receiver that asked for it.
    public void OnEnter()
    {
        if (m_queuedSign != null && m_inputField != null) m_queuedSign.SetText(m_inputField.text);
        Hide();
    }

    public void Hide()
    {
        m_queuedSign = null;
        if (m_panel != null) m_panel.SetActive(false);
    }
}
