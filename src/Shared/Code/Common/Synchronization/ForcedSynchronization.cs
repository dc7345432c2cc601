using Drasania.Net;

/// <summary>
/// A synchronization started on demand; poll it until its callbacks have been called.
/// </summary>
public class ForcedSynchronization : Pollable
{
    private readonly AuthenticatedClient client;

    public ForcedSynchronization(AuthenticatedClient client)
    {
        this.client = client;
    }

    /// <summary>
    /// Without a client (sync disabled or not logged in), nothing happens, because the callbacks
    /// have already run.
    /// </summary>
    public void Poll()
    {
        if (client != null)
        {
            client.Poll();
        }
    }
}
