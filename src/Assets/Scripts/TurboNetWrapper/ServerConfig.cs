/*
 * Holds the server's app configuration and keeps it cached in a local file. ServerConfig reads an
 * enabled flag from the response. ServerConfigLoader is a FileCached loader for a fixed config
 * endpoint; its Create method picks an encrypted or a plain file and seeds itself from any copy
 * cached earlier. Poll requests a refresh on every call before the base polling runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using ModestTree;
using Drasania.Net;
using static Extensions;
using UnityEngine;

namespace Drasania.Net
{
public class ServerConfig : CachedItem<ServerConfig> {
    public bool enabled { get; private set; }

    public ServerConfig(IDictionary<string, object> json) {
        // A missing "enabled" entry means disabled, and in that case resources are not read at
        // all.
        this.enabled = json.GetValue<bool>("enabled", false);
        if (this.enabled) {
            var resources = json.GetValue<Dictionary<string, object>>("resources", null);
            if (resources != null) {
                Dictionary<string, Dictionary<string, string>> filteredResources = new Dictionary<string, Dictionary<string, string>>();
                foreach (var kvp in resources) {
                    var campaignId = kvp.Key;
                    var campaignDictionary = kvp.Value as Dictionary<string, object>;
                    if (campaignDictionary != null) {
                        var filteredCampaignDictionary = new Dictionary<string, string>();
                        foreach (var campaignDictionaryKvp in campaignDictionary) {
                            var resourceKey = campaignDictionaryKvp.Key;
                            var resourceValue = campaignDictionaryKvp.Value as string;
                            filteredCampaignDictionary.Add(resourceKey, resourceValue);
                        }
                        filteredResources.Add(campaignId, filteredCampaignDictionary);
                    }
                }
            }
        }
    }

    public override bool Equals(ServerConfig other)
    {
        // Don't exactly care about these details, we just need a timestamp on the cache
        // to force us to check for resource updates.
        return false;
    }
}

public class ServerConfigLoader : FileCached<ServerConfig> {
    /// <summary>
    /// The cached config is marked as not available offline and is fetched from the endpoint path
    /// given here.
    /// </summary>
    private ServerConfigLoader(string filepath, bool encrypted) : base(
        FileCacheType.JSON,
        filepath,
        encrypted,
        /* availableOffline= */false,
        "app/madskillsmx2/config.json"
	) {
        // A cached config counts as stale after 86,400 seconds, one day; a failed fetch is retried
        // after 30 seconds.
        this.staleAfterSeconds = 24 * 60 * 60;
        this.retryAfterSeconds = 30;
    }

    public static ServerConfigLoader Create() {
        bool encrypted = true;
        string filepath = Path.Combine(Paths.DocumentsPath, "server_config.msm2");

        // The debug setting switches to an unencrypted .json file so the cache can be read
        // directly.
        if (DebugSettings.instance.useRawUserFiles) {
            encrypted = false;
            filepath = Path.Combine(Paths.DocumentsPath, "server_config.json");
        }

        ServerConfigLoader serverConfig = new ServerConfigLoader(filepath, encrypted);
        // A config cached by an earlier run is loaded and handed to OnUpdatedCached before the
        // loader is returned.
        ServerConfig serverConfigData = serverConfig.Get();
        if (serverConfigData != null) {
            serverConfig.OnUpdatedCached(serverConfigData);
        }

        return serverConfig;
    }

    protected override ServerConfig CreateItemFromDictionary (
        IDictionary<string, object> responseData,
        IDictionary<string, object> additionalData
    ) {
        ServerConfig serverConfig = new ServerConfig(responseData);
        return serverConfig;
    }

    protected override void OnUpdatedCached (ServerConfig config)
    {
    }

    public override void Poll ()
    {
        // Refresh is requested before base.Poll on every call.
        Refresh();
        base.Poll ();
    }
}

}
