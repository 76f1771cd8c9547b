// Stand-in for the game's GraphicsSettingsState: one set of values for every graphics option.
using System;
using System.Collections.Generic;

public class GraphicsSettingsState
{
    public Dictionary<GraphicsSettingBool, bool> m_bools = new Dictionary<GraphicsSettingBool, bool>();
    public Dictionary<GraphicsSettingInt, int> m_ints = new Dictionary<GraphicsSettingInt, int>();

    public bool GetValue(GraphicsSettingBool setting)
    {
        bool v;
        return m_bools.TryGetValue(setting, out v) && v;
    }

    public int GetValue(GraphicsSettingInt setting)
    {
        int v;
        return m_ints.TryGetValue(setting, out v) ? v : 0;
    }

    public void SetValue(GraphicsSettingBool setting, bool value) { m_bools[setting] = value; }

    public void SetValue(GraphicsSettingInt setting, int value) { m_ints[setting] = value; }

    public GraphicsSettingsState Clone()
    {
        GraphicsSettingsState copy = new GraphicsSettingsState();
        copy.m_bools = new Dictionary<GraphicsSettingBool, bool>(m_bools);
        copy.m_ints = new Dictionary<GraphicsSettingInt, int>(m_ints);
        return copy;
    }
}
