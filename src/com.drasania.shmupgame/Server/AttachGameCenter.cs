/*
 * Attaches Game Center credentials to an existing TurboNet user through the shared attach request,
 * sent to the login/attach/gamecenter servlet.
 */
namespace Drasania.Net
{
    public class AttachGameCenter : AttachIdProvider<GameCenterCredentials>
    {
        public AttachGameCenter(string game, string gameVersion, string platform, User user, GameCenterCredentials credentials, FinishedDelegate onFinish, FailedDelegate onFail)
            : base(game, gameVersion, platform, "login/attach/gamecenter", user, credentials, onFinish, onFail)
        {
        }
    }
}
