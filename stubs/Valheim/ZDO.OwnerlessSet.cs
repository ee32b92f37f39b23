// Stand-in for the game's ZDO: the int setter with the flag that lets a peer which does not own the ZDO
// write it. The stand-in does not keep non-owners from writing, so the flag changes nothing.
public partial class ZDO
{
    public void Set(int hash, int value, bool okForNotOwner) => Set(hash, value);
}
