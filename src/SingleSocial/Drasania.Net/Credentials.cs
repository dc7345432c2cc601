namespace Drasania.Net
{
    /// <summary>
    /// A user's login with one provider (Facebook, Twitter, Game Center, ...); a User keeps one per type.
    /// </summary>
    public interface Credentials
    {
    }
}
