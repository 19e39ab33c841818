// Stand-in for the game's tame fighters: a tame monster goes for the nearest wild monster it sees.
using System.Linq;
using UnityEngine;

public partial class MonsterAI
{
    private Character ClosestWild() => Character.GetAllCharacters()
        .Where(c => c && c != m_character && !c.IsPlayer() && !c.IsTamed() && !c.IsDead()
            && (c.m_faction == Character.Faction.Monsters || c.m_faction == Character.Faction.Bosses)
            && Vector3.Distance(c.transform.position, transform.position) < m_viewRange)
        .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
}
