// Stand-in for the game's MessageHud: on-screen messages and unlock toasts, recorded so they can be read back.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    /// <summary>Every message shown, oldest first (stand-in only, for reading back).</summary>
    public readonly List<string> m_shown = new List<string>();

    public GameObject m_unlockMsgPrefab;
    public List<GameObject> m_unlockMessages = new List<GameObject>();
    public Queue<string> m_unlockQueue = new Queue<string>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        UpdateUnlockMsg(Time.deltaTime);
    }

    /// <summary>
    /// Here the text is only recorded and written to the console, and icon and insertFront are
    /// ignored, while the game shows it on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool onlyIfNew = false)
    {
        string shown = Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount;
        if (onlyIfNew && m_shown.Count > 0 && m_shown[m_shown.Count - 1] == shown) return;
        m_shown.Add(shown);
        System.Console.WriteLine("[" + type + "] " + shown);
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockQueue.Enqueue(Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(description));
    }

    public void UpdateUnlockMsg(float dt)
    {
        if (m_unlockQueue.Count == 0) return;
        string text = m_unlockQueue.Dequeue();
        m_shown.Add(text);
        System.Console.WriteLine("[Unlock] " + text);
        GameObject msg = m_unlockMsgPrefab != null ? Instantiate(m_unlockMsgPrefab, transform) : new GameObject("unlock");
        m_unlockMessages.Add(msg);
    }
}
