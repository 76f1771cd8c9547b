// Stands in for the game's ZDOVars: the hashes of the keys the game stores on ZDOs.

public static class ZDOVars
{
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_attackers = "attackers".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_drops = "drops".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_haveTargetHash = "haveTargetHash".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_leftItem = "leftItem".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_pickedTime = "pickedTime".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_rightItem = "rightItem".GetStableHashCode();
    public static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static readonly int s_spawnOre = "spawnOre".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnPoint".GetStableHashCode();
    public static readonly int s_spawnTime = "spawnTime".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "tameLastFeeding".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_scale = "scale".GetStableHashCode();
}
