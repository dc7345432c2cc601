/*
 * Credentials naming their provider "GameCircle", passing player id and alias unchanged to
 * IdProviderCredentials.
 */
namespace Drasania.Net
{
    public class GameCircleCredentials : IdProviderCredentials
    {
        public GameCircleCredentials(string playerId, string alias) : base(playerId, alias)
        {
        }

        public override string providerName
        {
            get { return "GameCircle"; }
        }
    }
}
