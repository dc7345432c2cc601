/*
 * Declares the user type built from Facebook credentials; it only passes its values on to User.
 */
using UnityEngine;
using Drasania.Net;

namespace Drasania.Net {
    public class FacebookUser : User {

        public FacebookUser(string userId, string password, string username, string name, FacebookCredentials credentials) : base(userId, password, username, name, credentials) {

        }

    }
}
