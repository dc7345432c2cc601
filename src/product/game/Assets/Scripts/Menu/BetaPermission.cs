/*
 * Asks the server per task, through a new authenticated client, for a beta permission: success
 * stores an expiry of now plus the granted seconds, and failure drops the task's entry. Update
 * polls each pending client every frame, and HasPermissionForTask compares a stored expiry with
 * the current UTC time.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;

// Beta testers' permissions for debug tasks, asked from TurboNet per task; a permission lasts the seconds the server grants.
public class BetaPermission : MonoSingleton<BetaPermission>
{
	private readonly Dictionary<string, DateTime> grantedUntil = new Dictionary<string, DateTime>();
	private readonly List<Client> clients = new List<Client>();

	public void TrackTask(string task)
	{
		if (!TurboNet.instance.IsAuthenticated())
			return;
		AuthenticatedClient client = TurboNet.instance.InstantiateAuthenticatedClient();
		clients.Add(client);
		client.GetBetaPermission(task, secondsLeft =>
		{
			clients.Remove(client);
			grantedUntil[task] = DateTime.UtcNow.AddSeconds(secondsLeft);
		}, () =>
		{
			clients.Remove(client);
			grantedUntil.Remove(task);
		});
	}

	public bool HasPermissionForTask(string task)
	{
		DateTime until;
		return grantedUntil.TryGetValue(task, out until) && DateTime.UtcNow < until;
	}

	void Update()
	{
		// Loops over a copy because the callbacks remove their client from the list.
		foreach (Client client in clients.ToArray())
			client.Poll();
	}
}
