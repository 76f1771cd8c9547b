// Stand-in for the game's Console: the F5 console window, a Terminal of its own.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;

    public RectTransform m_chatWindow;

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeInHierarchy;
    }
}
