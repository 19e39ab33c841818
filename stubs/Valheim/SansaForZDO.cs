// Stand-in for the game's ZDO ownership count: raised on each change of owner, so data written under an older owner is ignored.
public partial class ZDO
{
    internal uint m_ownerRevision;
}
