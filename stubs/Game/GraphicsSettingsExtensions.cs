// Stand-in for the game's graphics option helpers: display name, visibility and value range of each option.
using System;

public static class GraphicsSettingsExtensions
{
    public static bool IsShownToUser(this GraphicsSettingBool setting) { return true; }

    public static bool IsShownToUser(this GraphicsSettingInt setting) { return true; }

    public static string ToDisplayName(this GraphicsSettingBool setting)
    {
        return "$settings_" + setting.ToString().ToLowerInvariant();
    }

    public static string ToDisplayName(this GraphicsSettingInt setting)
    {
        return "$settings_" + setting.ToString().ToLowerInvariant();
    }

    public static RangeIntInclusive GetRange(this GraphicsSettingInt setting)
    {
        switch (setting)
        {
            case GraphicsSettingInt.ScreenRefreshRate: return new RangeIntInclusive { m_minValue = 30, m_maxValue = 360 };
            case GraphicsSettingInt.FieldOfView: return new RangeIntInclusive { m_minValue = 40, m_maxValue = 100 };
            case GraphicsSettingInt.ShadowQuality: return new RangeIntInclusive { m_minValue = 0, m_maxValue = 2 };
            case GraphicsSettingInt.Resolution: return new RangeIntInclusive { m_minValue = 0, m_maxValue = 0 };
            default: return new RangeIntInclusive { m_minValue = 0, m_maxValue = 4 };
        }
    }
}
