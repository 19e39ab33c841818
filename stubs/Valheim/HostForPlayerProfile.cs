// Stand-in for the game's profile loading: a profile read back from its file keeps the id it was saved with.
public partial class PlayerProfile
{
    public PlayerProfile(string name, long id) : this(name) { m_playerID = id; }
}
