// Stand-in for the player's own health bar on the screen.
using System.ComponentModel;
using System.Globalization;

namespace Host
{
    public partial class Session
    {
        [Description("health: your own health bar (now/most)")]
        private void Verb_health(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (!p) { Log("Nobody here."); return; }
            Log(string.Format(CultureInfo.InvariantCulture, "Your health: {0:0.##}/{1:0.##}", p.GetHealth(), p.GetMaxHealth()));
        }
    }
}
