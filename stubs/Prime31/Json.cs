// Stand-in for Prime31.Json (Prime31 plug-ins, not available here): only the serializer switch the game sets.
// The game's own JSON goes through MiniJSON and its JSON class, so the choice is only kept.
namespace Prime31
{
    public static class Json
    {
        public static bool useSimpleJson { get; set; }
    }
}
