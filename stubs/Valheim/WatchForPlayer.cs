// Stand-in for the game's count of where a player spends their time: at home (near their bed's spawn point) or away.
using UnityEngine;

public partial class Player
{
    private void Update()
    {
        PlayerProfile profile = Game.m_playerProfile;
        if (this != m_localPlayer || profile == null) return;
        bool home = profile.HaveCustomSpawnPoint() && Vector3.Distance(profile.GetCustomSpawnPoint(), transform.position) < 30f;
        profile.IncrementStat(home ? PlayerStatType.TimeInBase : PlayerStatType.TimeOutOfBase, Time.deltaTime);
    }
}
