/*
 * Credentials for a Google Play login: a player id and alias, reported under the provider name
 * "Google Play".
 */
namespace Drasania.Net
{
    public class GooglePlayCredentials : IdProviderCredentials
    {
        public GooglePlayCredentials(string playerId, string alias) : base(playerId, alias)
        {
        }

        public override string providerName
        {
            get { return "Google Play"; }
        }
    }
}
