// Stand-in for SharpUnit.TestException (SharpUnit unit-test framework, not available here): a failed check.
using System;

namespace SharpUnit
{
    public class TestException : Exception
    {
        public TestException(string message) : base(message)
        {
        }
    }
}
