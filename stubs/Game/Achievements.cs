// Stand-in for the game's Achievements: whether achievements may be handed out (cheat checks).
using System;

public class Achievements
{
    public static bool IsCheatedAtAll()
    {
        Player player = Player.m_localPlayer;
        bool gear = player != null && player.GetInventory().AnyCheatedItem();
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return gear || (profile != null && profile.m_usedCheats);
    }

    public static bool IsWorldCheated()
    {
        return Terminal.m_cheat;
    }

    public static bool CanGetAchievements()
    {
        return !IsCheatedAtAll() && !IsWorldCheated();
    }
}
