/*
 * Base for login flows. The constructor creates a TNRequestHandler for the game, version and
 * platform, with the protocol version shared by every subclass, and the subclass sends its request
 * through it. Poll forwards to that handler so responses get delivered.
 */
namespace Drasania.Net
{
    /// <summary>
    /// A TurboNet login with some provider's credentials: the subclass sends the request, Poll drives it.
    /// </summary>
    public abstract class AbstractLogin<TCredentials, TUser> : Pollable
        where TCredentials : Credentials
        where TUser : User
    {
        public delegate void LoginFinishedDelegate(TUser user);
        public delegate void LoginFailedDelegate(ResponseStatus status, string errorMessage);

        protected static readonly string protocolVersion = "0.7";

        protected readonly TNRequestHandler requestHandler;

        protected AbstractLogin(string game, string gameVersion, string platform, TCredentials credentials, LoginFinishedDelegate onFinish, LoginFailedDelegate onFail)
        {
            requestHandler = new TNRequestHandler(game, gameVersion, platform, protocolVersion);
        }

        public void Poll()
        {
            requestHandler.Poll();
        }
    }
}
