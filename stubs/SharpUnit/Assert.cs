// Stand-in for SharpUnit.Assert (SharpUnit unit-test framework, not available here): checks that throw
// a TestException naming what failed.
namespace SharpUnit
{
    public static class Assert
    {
        public static void True(bool condition, string message = null)
        {
            if (!condition)
                Fail("Expected true", message);
        }

        public static void False(bool condition, string message = null)
        {
            if (condition)
                Fail("Expected false", message);
        }

        public static void Equal(object expected, object actual, string message = null)
        {
            if (!Equals(expected, actual))
                Fail("Expected <" + expected + "> but was <" + actual + ">", message);
        }

        public static void Null(object obj, string message = null)
        {
            if (obj != null)
                Fail("Expected null but was <" + obj + ">", message);
        }

        public static void NotNull(object obj, string message = null)
        {
            if (obj == null)
                Fail("Expected a value but was null", message);
        }

        static void Fail(string what, string message)
        {
            throw new TestException(message == null ? what : what + ": " + message);
        }
    }
}
