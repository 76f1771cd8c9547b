// Stand-in for the game's FejdStartup: the start menu that joins a server.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public static string ServerPassword;

    public GameObject m_mainMenu;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;
    private ServerJoinData m_joinServer;

    public void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        if (m_connectionFailedPanel != null) m_connectionFailedPanel.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void JoinServer()
    {
        Debug.Log("Joining server");
    }

    // A join asked for from the menu: the server is kept, then joined.
    private void ProceedJoinRequest(ServerJoinData joinData)
    {
        m_joinServer = joinData;
        JoinServer();
    }

    public void OnJoinServer()
    {
        JoinServer();
    }

    public void ShowConnectError(ZNet.ConnectionStatus statusOverride)
    {
        if (m_connectionFailedPanel != null) m_connectionFailedPanel.SetActive(true);
        if (m_connectionFailedError != null) m_connectionFailedError.text = statusOverride.ToString();
    }
}
