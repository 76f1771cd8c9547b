// Stand-in for the game's GraphicsSettingBool: the on/off graphics options.
public enum GraphicsSettingBool
{
    ParticleLighting,
    LowerLightDistance,
    ScaleSmallShadows,
    DisablePlayerReflections,
    FreeCameraShadow,
    HighQualityInterior,
    AdvancedCascades,
    AdvancedCascadesDist,
    LodBias
}
