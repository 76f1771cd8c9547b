// Stand-in for the game's GraphicsSettingsManager: holds the applied graphics options (the custom preset).
using System;

public class GraphicsSettingsManager
{
    private static GraphicsSettingsManager s_instance;

    public static GraphicsSettingsManager Instance
    {
        get
        {
            if (s_instance == null) s_instance = new GraphicsSettingsManager();
            return s_instance;
        }
    }

    public GraphicsSettingsState m_custom = new GraphicsSettingsState();

    public GraphicsSettingsState GetCurrentSettingsWithCurrentPresetApplied(bool includeResolution, bool includeRefreshRate)
    {
        return m_custom.Clone();
    }

    /// <summary>
    /// Only stores a copy; the game also applies and saves the settings.
    /// </summary>
    public void SaveAndApplyGraphicsSettingsCustom(ref GraphicsSettingsState state)
    {
        m_custom = state.Clone();
    }
}
