/*
 * Provides a friend manager with the same call shape that does nothing. Load ignores the file and
 * returns a new instance, Save writes nothing, Poll is empty, and GetFriendIds returns a new empty
 * list on every call.
 */
using System.Collections.Generic;

namespace Drasania.Net
{
    public class DummyFriendManager : Pollable
    {
        public DummyFriendManager(User user)
        {
        }

        public void Poll()
        {
        }

        public static DummyFriendManager Load(string friendsFile, User user)
        {
            return new DummyFriendManager(user);
        }

        public void Save(string friendsFile)
        {
        }

        public IList<string> GetFriendIds()
        {
            return new List<string>();
        }
    }
}
