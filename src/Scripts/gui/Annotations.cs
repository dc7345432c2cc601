// Kinds of signs put on a previewed track: green selects, blue adds, red removes.
public static class Annotations
{
    public enum AnnotationType { Green, Blue, Red }
}
