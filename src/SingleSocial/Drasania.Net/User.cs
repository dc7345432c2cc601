/*
 * Game user with ID, password, display names and at most one Credentials object per concrete
 * credentials type. Credentials are added, removed and queried by type, and MergeIn copies another
 * record with the same ID. Save writes the fields and the four known credential kinds (Facebook,
 * Twitter, Game Center, Google Play) as nested JSON. Load reads them back and returns null on a
 * missing file or any error. The full constructor and Load both replace ID and password with the
 * debug settings pair when both are set.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Drasania.Net;

namespace Drasania.Net
{
    /// <summary>
    /// Represents a user in the game, with data independent of social networks. 
    /// </summary>
    public class User
    {
        /// <summary>
        /// Keyed by credentials type. The constructor uses the runtime type while the generic
        /// methods use T, so a lookup finds an entry only when T is exactly that stored type.
        /// </summary>
        protected IDictionary<Type, Credentials> credentialsDict;

        /// <summary>
        /// Creates a new instance of User without any credentials.
        /// </summary>
        public User() 
        {
            this.credentialsDict = new Dictionary<Type, Credentials>();
        }

        /// <summary>
        /// Creates a new instance of User with the given userId.
        /// </summary>
        public User(
            string userId, 
            string password, 
	        string username, 
            string name,
            Credentials credentials) 
        {
            this.credentialsDict = new Dictionary<Type, Credentials>();
            // credentials must not be null, since its runtime type is used as the key.
            this.credentialsDict[credentials.GetType()] = credentials;
            this.userId = userId;
            this.password = password;
            this.name = name;
            this.username = username;

            // The debug override applies only when both user ID and password are non-empty;
            // otherwise the passed values stay.
            if (!string.IsNullOrEmpty(DebugSettings.instance.currentUserId) &&
                !string.IsNullOrEmpty(DebugSettings.instance.currentPassword))
            { 
                this.userId = DebugSettings.instance.currentUserId;
                this.password = DebugSettings.instance.currentPassword;
            }
        }

        /// <summary>
        /// Gets the universal userId for this user.
        /// </summary>
        public string userId { get; protected set; }
        public string password { get; protected set; }
        public string name { get; set; }  
        public string username { get; set; }

        /// <summary>
        /// Merges data from the given user into this user.
        /// The given user's userId must be the same as this user's userId.
        /// </summary>
        public void MergeIn(User user) 
        {
            // On an ID mismatch the error is logged and this user is left unchanged.
            if (this.userId != user.userId)
            {
                Debug.LogError("The mergee user's userId (" + user.userId + ") is not the same as this user's userId (" + 
                               this.userId + "). Cannot merge.");
                return;
            }

            // Fields are overwritten even when the other user's are null. Credentials are merged
            // per type: the other user's entry wins, and types it lacks are kept.
            this.password = user.password;
            this.name = user.name;
            this.username = user.username;
            foreach (var entry in user.credentialsDict)
            {
                this.credentialsDict[entry.Key] = entry.Value;
            }
        }

        /// <summary>
        /// Returns true only if a credential stored under exactly T was removed.
        /// </summary>
        public bool LogOut<T>() where T : class, Credentials
        {
            var key = typeof(T);
            return this.credentialsDict.Remove(key);
        }

        public bool IsLoggedIn<T>() where T : class, Credentials
        {
            return this.credentialsDict.ContainsKey(typeof(T));
        }

        public bool HasAnyCredentials() 
        {
            return this.credentialsDict.Count > 0;
        }

        /// <summary>
        /// Returns null when no credential is stored under T.
        /// </summary>
        public T GetCredentials<T>() where T : class, Credentials
        {
            if ( IsLoggedIn<T>() )
            {
                return (T)this.credentialsDict[typeof(T)];
            }
            return null;
        }

        /// <summary>
        /// Replaces any credential already stored under T.
        /// </summary>
        public void AddCredentials<T>(T credential) where T : class, Credentials
        {
            this.credentialsDict[typeof(T)] = (Credentials)credential;
        }

        /// <summary>
        /// Serializes this user to a file.
        /// </summary>
        public void Save(string filepath)
        {
            try 
            {
                // Top-level keys are userId, password, name, username and a "credentials" object.
                // The credentials object holds only the kinds this user has; any other credentials
                // type is not written.
                var d = new Dictionary<string, object>();
                d.Add("userId", this.userId);
                d.Add("password", this.password);
                d.Add("name", this.name);
                d.Add("username", this.username);

                var credentials = new Dictionary<string, object>();
                d.Add("credentials", credentials);

                var facebookCredentials = this.GetCredentials<FacebookCredentials>();
                if (facebookCredentials != null)
                {
                    var facebook = new Dictionary<string, object>();
                    credentials.Add("facebook", facebook);
                    facebook.Add("facebookId", facebookCredentials.globalFacebookId);
                    facebook.Add("appFacebookId", facebookCredentials.appFacebookId);
                    facebook.Add("name", facebookCredentials.name);
                }

                var twitterCredentials = this.GetCredentials<TwitterCredentials>();
                if (twitterCredentials != null)
                {
                    var twitter = new Dictionary<string, object>();
                    credentials.Add("twitter", twitter);
                    twitter.Add("twitterId", twitterCredentials.twitterId);
                    twitter.Add("twitterHandle", twitterCredentials.twitterHandle);
                }

                var gameCenterCredentials = this.GetCredentials<GameCenterCredentials>();
                if (gameCenterCredentials != null)
                {
                    var gameCenter = new Dictionary<string, object>();
                    credentials.Add("gameCenter", gameCenter);
                    gameCenter.Add("playerId", gameCenterCredentials.playerId);
                    gameCenter.Add("alias", gameCenterCredentials.alias);
                }

                var googlePlayCredentials = this.GetCredentials<GooglePlayCredentials>();
                if (googlePlayCredentials != null)
                {
                    var googlePlay = new Dictionary<string, object>();
                    credentials.Add("googlePlay", googlePlay);
                    googlePlay.Add("playerId", googlePlayCredentials.playerId);
                    googlePlay.Add("alias", googlePlayCredentials.alias);
                }


                // Creates the parent directory first. Any I/O or serialization exception is logged
                // and not rethrown, so callers get no failure signal.
                Directory.CreateDirectory(Path.GetDirectoryName(filepath));
                JSON.SaveToFile(filepath, d);
            }
            catch (Exception e)
            {
                Debug.LogError("Could not save User: " + e);
            }
        }
         
        /// <summary>
        /// Loads a User object from a file.
        /// </summary>
        public static Drasania.Net.User Load(string filepath)
        {
            // A missing file returns null without logging; unreadable or malformed content is
            // logged in the catch and also returns null.
            string jsonString = null;
            try 
            {
                if (!File.Exists(filepath))
                {
                    return null;
                }
                jsonString = File.ReadAllText(filepath);
                var dict = JSON.DeserializeString(jsonString);
                var toReturn = new User();
                toReturn.userId = dict.GetRequiredValue<string>("userId");
                toReturn.password = dict.GetRequiredValue<string>("password");
                // name is the only top-level field read with GetValue rather than
                // GetRequiredValue.
                toReturn.name = dict.GetValue<string>("name");
                toReturn.username = dict.GetRequiredValue<string>("username");

                if (!string.IsNullOrEmpty(DebugSettings.instance.currentUserId) &&
                    !string.IsNullOrEmpty(DebugSettings.instance.currentPassword))
                { 
                    toReturn.userId = DebugSettings.instance.currentUserId;
                    toReturn.password = DebugSettings.instance.currentPassword;
                }
                
                // The credentials object is required even when it is empty.
                var credentials = dict.GetRequiredValue<Dictionary<string, object>>("credentials");

                if (credentials.ContainsKey("facebook"))
                {
                    var facebook = credentials.GetRequiredValue<Dictionary<string, object>>("facebook");
                    var facebookId = facebook.GetValue<string>("facebookId");
                    var appFacebookId = facebook.GetValue<string>("appFacebookId");
                    // A missing Facebook name falls back to the placeholder "<facebook name>".
                    var facebookName = facebook.GetValue<string>("name", "<facebook name>");
                    // At least one Facebook ID is needed, and this throw is caught below so Load
                    // returns null. With only facebookId, for example {"facebookId":"123"}, both
                    // IDs become "123". With only appFacebookId, facebookId stays null.
                    if (facebookId == null && appFacebookId == null)
                    {
                        throw new Exception("Missing facebook ID");
                    }
                    if (facebookId != null && appFacebookId == null)
                    {
                        appFacebookId = facebookId;
                    }
                    // The third argument is passed as null because Save never writes that value;
                    // Twitter's last two arguments are likewise null.
                    var facebookCredentials = new FacebookCredentials(facebookId, appFacebookId, null, facebookName);
                    // Add cannot hit a duplicate key here, because the dictionary is new and each
                    // credentials type is added once.
                    toReturn.credentialsDict.Add(typeof(FacebookCredentials), (Credentials)facebookCredentials);
                }

                if (credentials.ContainsKey("twitter"))
                {
                    var twitter = credentials.GetRequiredValue<Dictionary<string, object>>("twitter");
                    var twitterId = twitter.GetRequiredValue<string>("twitterId");
                    var twitterHandle = twitter.GetRequiredValue<string>("twitterHandle");
                    var twitterCredentials = new TwitterCredentials(twitterId, twitterHandle, null, null);
                    toReturn.credentialsDict.Add(typeof(TwitterCredentials), (Credentials)twitterCredentials);
                }

                if (credentials.ContainsKey("gameCenter"))
                {
                    var gameCenter = credentials.GetRequiredValue<Dictionary<string, object>>("gameCenter");
                    var playerId = gameCenter.GetRequiredValue<string>("playerId");
                    var alias = gameCenter.GetRequiredValue<string>("alias");
                    var gameCenterCredentials = new GameCenterCredentials(playerId, alias);
                    toReturn.credentialsDict.Add(typeof(GameCenterCredentials), (Credentials)gameCenterCredentials);
                }

                if (credentials.ContainsKey("googlePlay"))
                {
                    var googlePlay = credentials.GetRequiredValue<Dictionary<string, object>>("googlePlay");
                    var playerId = googlePlay.GetRequiredValue<string>("playerId");
                    var alias = googlePlay.GetRequiredValue<string>("alias");
                    var googlePlayCredentials = new GooglePlayCredentials(playerId, alias);
                    toReturn.credentialsDict.Add(typeof(GooglePlayCredentials), (Credentials)googlePlayCredentials);
                }

                return toReturn;
            }
            catch (Exception e)
            {
                Debug.LogError("Could not load User\nException: " + e);
                return null;
            }
        }

        public override string ToString()
        {
            return this.username + " (id=" + this.userId + ")";
        }
    }
}
