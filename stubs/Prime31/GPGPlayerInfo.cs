// Stand-in for GPGPlayerInfo (Prime31 Play Game Services plug-in, not available here): the signed-in player.
public class GPGPlayerInfo
{
    public string playerId;
    public string name;
    public string avatarUrl;
    public string avatarUrlHiRes;
}
