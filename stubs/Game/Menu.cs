// Stand-in for the game's in-game Menu (the Esc menu with save and logout).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;
    public Button m_saveButton;
    public bool m_rebuildLayout;
    public bool m_visible;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public static bool IsActive() { return IsVisible(); }

    public void Show()
    {
        m_visible = true;
        if (m_root != null) m_root.SetActive(true);
        SetButtonsEnabled(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_root != null) m_root.SetActive(false);
    }

    public void SetButtonsEnabled(bool enabled)
    {
        if (m_saveButton != null) m_saveButton.interactable = enabled;
        m_rebuildLayout = true;
    }

    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            if (m_visible) Hide();
            else Show();
        }
    }
}
