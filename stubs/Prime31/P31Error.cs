// Stand-in for Prime31.P31Error (Prime31 plug-ins, not available here): the error a plug-in hands to a failure callback.
using System.Collections.Generic;

namespace Prime31
{
    public class P31Error
    {
        public string message;
        public Dictionary<string, object> userInfo;

        public override string ToString()
        {
            return "P31Error: " + message;
        }
    }
}
