namespace Drasania.Net
{
    /// <summary>
    /// Credentials of a platform's player service (Game Center, Google Play): a player id and the player's alias.
    /// </summary>
    public abstract class IdProviderCredentials : Credentials
    {
        protected IdProviderCredentials(string playerId, string alias)
        {
            this.playerId = playerId;
            this.alias = alias;
        }

        public string playerId { get; private set; }
        public string alias { get; private set; }
        public abstract string providerName { get; }
    }
}
