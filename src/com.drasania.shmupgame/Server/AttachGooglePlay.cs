/*
 * Passes a User and its Google Play credentials to AttachIdProvider with the fixed endpoint
 * "login/attach/googleplay", other arguments unchanged.
 */
namespace Drasania.Net
{
    public class AttachGooglePlay : AttachIdProvider<GooglePlayCredentials>
    {
        public AttachGooglePlay(string game, string gameVersion, string platform, User user, GooglePlayCredentials credentials, FinishedDelegate onFinish, FailedDelegate onFail)
            : base(game, gameVersion, platform, "login/attach/googleplay", user, credentials, onFinish, onFail)
        {
        }
    }
}
