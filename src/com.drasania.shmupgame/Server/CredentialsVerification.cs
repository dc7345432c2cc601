namespace Drasania.Net
{
    /// <summary>
    /// What a player service says about the signed in player, to check saved credentials against.
    /// </summary>
    public class CredentialsVerification
    {
        public CredentialsVerification(bool isAuthenticated, string playerId, string alias)
        {
            this.isAuthenticated = isAuthenticated;
            this.playerId = playerId;
            this.alias = alias;
        }

        public bool isAuthenticated { get; private set; }
        public string playerId { get; private set; }
        public string alias { get; private set; }
    }
}
