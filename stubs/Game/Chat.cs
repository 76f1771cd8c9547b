// Stand-in for the game's Chat: the chat window and the texts (shouts, pings) shown in the world.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Chat : Terminal
{
    public class WorldTextInstance
    {
        public UserInfo m_userInfo;
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public float m_timer;
        public GameObject m_gui;
        public TMP_Text m_textMeshField;
        public Talker.Type m_type;
        public string m_name = "";
        public string m_text = "";
    }

    public static Chat instance;

    public TMP_InputField m_input;
    public GameObject m_worldTextBase;
    public float m_worldTextTTL = 5f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        UpdateWorldTexts(Time.deltaTime);
    }

    public bool HasFocus()
    {
        return m_input != null && m_input.gameObject.activeInHierarchy;
    }

    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 pos = type == Talker.Type.Shout || type == Talker.Type.Ping ? player.transform.position : player.m_eye.position;
        // This stub shows the message on this client only; the game sends it to every player over
        // the network.
        OnNewChatMessage(player.gameObject, player.GetPlayerID(), pos, type, UserInfo.GetLocalUser(), text);
    }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo user, string text)
    {
        string name = user != null ? user.Name : "";
        AddString(name + ": " + text);
        if (type == Talker.Type.Whisper) return;
        AddInworldText(go, senderID, pos, type, user, text);
    }

    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        WorldTextInstance wt = m_worldTexts.Find(t => t.m_talkerID == senderID && t.m_type == type);
        if (wt == null)
        {
            wt = new WorldTextInstance
            {
                m_talkerID = senderID,
                m_type = type,
                m_gui = m_worldTextBase != null ? Instantiate(m_worldTextBase, transform) : new GameObject("worldtext")
            };
            wt.m_textMeshField = wt.m_gui.GetComponentInChildren<TMP_Text>();
            m_worldTexts.Add(wt);
        }
        wt.m_userInfo = user;
        wt.m_name = user != null ? user.Name : "";
        wt.m_go = go;
        wt.m_position = position;
        wt.m_timer = 0f;
        wt.m_text = text;
        if (wt.m_textMeshField != null) wt.m_textMeshField.text = wt.m_name + ": " + text;
    }

    public void UpdateWorldTexts(float dt)
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance wt = m_worldTexts[i];
            wt.m_timer += dt;
            if (wt.m_timer <= m_worldTextTTL) continue;
            if (wt.m_gui != null) Destroy(wt.m_gui);
            m_worldTexts.RemoveAt(i);
        }
    }

    /// <summary>Keeps a world text's screen position inside the screen, minus the text's own size.</summary>
    public Vector3 ClampToScreenEdge(Vector3 screenPos, RectTransform rect, bool behindCamera)
    {
        float w = rect != null ? rect.rect.width * 0.5f : 0f;
        float h = rect != null ? rect.rect.height * 0.5f : 0f;
        if (behindCamera) screenPos = new Vector3(Screen.width - screenPos.x, 0f, screenPos.z);
        screenPos.x = Mathf.Clamp(screenPos.x, w, Screen.width - w);
        screenPos.y = Mathf.Clamp(screenPos.y, h, Screen.height - h);
        return screenPos;
    }
}
