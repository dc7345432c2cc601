/*
 * Game Center player credentials: an id and alias, with "Game Center" as the provider name.
 */
namespace Drasania.Net
{
    public class GameCenterCredentials : IdProviderCredentials
    {
        public GameCenterCredentials(string playerId, string alias) : base(playerId, alias)
        {
        }

        public override string providerName
        {
            get { return "Game Center"; }
        }
    }
}
