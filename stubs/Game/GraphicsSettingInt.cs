// Stand-in for the game's GraphicsSettingInt: the numeric graphics options.
public enum GraphicsSettingInt
{
    Resolution,
    ScreenRefreshRate,
    ViewDist,
    TerrainLodDist,
    GrassDist,
    GrassDensity,
    FieldOfView,
    DistantLightDist,
    DistantLightFading,
    ShadowQuality
}
