/*
 * Keeps registered Synchronizable objects in step with per-user data on the server. While the user
 * is authenticated and not in low-resource mode, Update polls the current client and starts a sync
 * once the five-minute interval has passed; ForceSynchronization starts one on demand. A sync
 * fetches the server values for every registered identifier, then merges and saves each one
 * locally. It then uploads only the entries that need it. isSynchronized turns false when the
 * request is sent and true once the upload, or a merge needing no upload, completes.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Drasania.Net;
using static Drasania.Net.Client;
using TN = Drasania.Net;

public class Synchronizer : MonoSingleton<Synchronizer> {
	private const float secondsBetweenSynchronizations = 5f * 60f;
	
	private AuthenticatedClient client;
	private DateTime lastSynchronization;
	private Dictionary<string, Synchronizable> synchronizeables = new Dictionary<string, Synchronizable>();
	
	public bool isSynchronized { get; private set; }
	
	/// <summary>
	/// Returns a ForcedSynchronization holding null when sync is disabled (after calling onSuccess)
	/// or when nobody is logged in (after calling onFailure). Otherwise it holds the client used.
	/// </summary>
	public ForcedSynchronization ForceSynchronization (bool saveToDisk, OnSyncSuccess onSuccess = null,
			OnSyncFailure onFailure = null, AuthenticatedClient client = null) {
		if (!DebugSettings.instance.syncWithTurboCloud) {
			Debug.Log("Ignoring forced synchronization because TurboCloud sync is disabled.");
			if (onSuccess != null) onSuccess();
			return new ForcedSynchronization(null);
		}
		if (client == null) {
			if (TurboNet.instance.IsAuthenticated()) {
				client = TurboNet.instance.InstantiateAuthenticatedClient();
			} else {
				if (onFailure != null) onFailure(ResponseStatus.INVALID_CREDENTIALS, "You are not logged in.");
				return new ForcedSynchronization(null);
			}
		}
		Synchronize(saveToDisk, client, onSuccess, onFailure);
		return new ForcedSynchronization(client);
	}
	
	public void AddSynchronizeable (Synchronizable synchronizeable) {
		Debug.Log("Adding synchronizable \"" + synchronizeable.identifier + "\"");
		// Registering the same identifier again replaces the earlier object.
		synchronizeables[synchronizeable.identifier] = synchronizeable;
	}
	
	public void RemoveSynchronizeable (Synchronizable synchronizeable) {
		Debug.Log("Removing synchronizable \"" + synchronizeable.identifier + "\"");
		RemoveSynchronizeable(synchronizeable.identifier);
	}
	
	public void RemoveSynchronizeable (string identifier) {
		synchronizeables.Remove(identifier);
	}
	
	protected override void Init () {
		TurboNet tn = TurboNet.instance;
		// The last sync is backdated by a full interval so that the first Update after login
		// already finds a sync due.
		lastSynchronization = DateTime.UtcNow.AddSeconds(-secondsBetweenSynchronizations);
		
		// Logging out wipes and saves local data only; the server copy is left as is.
		tn.userLoggedOutListener += () => WipeAll();
		
		DontDestroyOnLoad(gameObject);
	}
	
	void Update () {
		TurboNet tn = TurboNet.instance;
		if (!tn.useLowResources && tn.IsAuthenticated()) {
			if (client != null) {
				client.Poll();
			}
			if (!TimeUtil.IsUpToDate(DateTime.UtcNow, lastSynchronization, secondsBetweenSynchronizations)) {
				Synchronize();
			}
		}
	}
	
	private void Synchronize () {
		// Each periodic sync replaces this.client with a fresh client, so only the latest
		// request's client is polled.
		client = TurboNet.instance.InstantiateAuthenticatedClient();
		bool saveToDisk = true;
		Synchronize(saveToDisk, client);
	}
	
	private void Synchronize (bool saveToDisk, AuthenticatedClient client,
			OnSyncSuccess successCallback = null, OnSyncFailure failureCallback = null) {
		// The time is stamped before the request, so a failed request is not retried until the
		// next interval.
		lastSynchronization = DateTime.UtcNow;
		if (!DebugSettings.instance.syncWithTurboCloud) {
			Debug.Log("Ignoring synchronization because TurboCloud sync is disabled.");
			if (successCallback != null) successCallback();
			return;
		}
		
		AuthenticatedClient.RequestSucceededDelegate
		onSuccess = () => {
			isSynchronized = true;
			if (successCallback != null) {
				successCallback();
			}
		};
		RequestFailedDelegate onFailure = (status, errorMessage) => {
			Debug.LogWarning("User data synchronization request failed: " + errorMessage);
			if (failureCallback != null) failureCallback(status, errorMessage);
		};
		AuthenticatedClient.UserDataResponseDelegate handleResponse = (data) => {
			Debug.Log("Merge user data.");
			// A null response counts as empty, so every registered entry is uploaded.
			if (data == null) data = new Dictionary<string, string>();
			Dictionary<string, string> dataToSynchronize = new Dictionary<string, string>();
			Dictionary<string, bool> isPublic = new Dictionary<string, bool>();
			foreach (KeyValuePair<string, Synchronizable> pair in synchronizeables) {
				string identifier = pair.Key;
				bool synchronize = false;
				// If the server value cannot be parsed, the entry is neither merged nor uploaded
				// this round.
				if (data.ContainsKey(identifier)) {
					Dictionary<string, object> remoteAsDictionary = null;
					try {
						remoteAsDictionary = JSON.DeserializeString(data[identifier]);
					} catch (Exception ex) {
						string errMsg = "Failed to deserialize json for synchronizable " + identifier;
						Debug.LogError(errMsg);
						Debug.LogException(ex);
						
						BugReportUtil.SendReport("SynchronizerDeserialize", errMsg + "\ndata=" + data[identifier], ex);
					}
					if (remoteAsDictionary != null) {
						try {
							// The return value of Merge decides whether the local value is
							// uploaded. A merge that throws uploads the local value instead.
							synchronize = pair.Value.Merge(remoteAsDictionary);
							pair.Value.Save();
						} catch (Exception ex) {
							string errMsg = "Failed to merge synchronizable " + identifier;
							Debug.LogError(errMsg);
							Debug.LogException(ex);
							
							BugReportUtil.SendReport("SynchronizerMerge", errMsg + "\ndata=" + data[identifier], ex);
							synchronize = true;
						}
					}
				} else {
					// There is no server copy yet, so the local value is uploaded.
					synchronize = true;
				}
				if (synchronize) {
					dataToSynchronize[identifier] = JSON.Serialize(pair.Value.AsDictionary());
					isPublic[identifier] = pair.Value.isPublic;
				}
			}
			lastSynchronization = DateTime.UtcNow;
			if (dataToSynchronize.Count > 0) {
				Debug.Log("Upload user data.");
				client.SetUserData(dataToSynchronize, isPublic, onSuccess, onFailure);
			} else {
				// Nothing needs uploading, so success is reported without a second request.
				onSuccess();
			}
		};
		
		this.client = client;
		isSynchronized = false;
		Debug.Log("Request user data synchronization.");
		// Any upload happens inside handleResponse, after the server data arrives.
		client.GetUserData(new List<string>(synchronizeables.Keys), handleResponse, onFailure);
	}
	
	private void WipeAll () {
		foreach (KeyValuePair<string, Synchronizable> pair in synchronizeables) {
			pair.Value.Wipe();
			pair.Value.Save();
		}
	}
	
	/// <summary>
	/// Overwrites every registered entry on the server with an empty JSON object. Only after that
	/// succeeds does it wipe and save each entry locally. Does nothing when not logged in.
	/// </summary>
	public void WipeAllBothLocallyAndOnServer () {
		AuthenticatedClient.RequestSucceededDelegate onSuccess = () => {
			foreach (KeyValuePair<string, Synchronizable> pair in synchronizeables) {
				pair.Value.Wipe();
				pair.Value.Save();
			}
			
			Alert.Show("Everything is wiped!", Alert.Type.Ok);
		};
		RequestFailedDelegate onFailure = (status, errorMessage) => {
			Debug.LogError(errorMessage);
			Alert.Show("Could not wipe everything!", Alert.Type.Ok);
		};
		if (TurboNet.instance.IsAuthenticated()) {
			AuthenticatedClient client = TurboNet.instance.InstantiateAuthenticatedClient();
			
			Dictionary<string, bool> isPublic = new Dictionary<string, bool>();
			Dictionary<string, string> dataToSynchronize = new Dictionary<string, string>();
			
			foreach (KeyValuePair<string, Synchronizable> pair in synchronizeables) {
				dataToSynchronize[pair.Key] = "{}";
				isPublic[pair.Key] = pair.Value.isPublic;
			}
			
			Debug.Log("----Wiping progress on turbonet");
			client.SetUserData(dataToSynchronize, isPublic, onSuccess, onFailure);
			
			// Handing the client to the singleton means its Update polls this client.
			Synchronizer.instance.client = client;
		}
	}
	
	public delegate void OnSyncFailure (TN.ResponseStatus status, string errorMessage);
	public delegate void OnSyncSuccess ();
}
