// Stand-in for SharpUnit's [UnitTest] attribute (SharpUnit unit-test framework, not available here): marks a test method.
using System;

namespace SharpUnit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class UnitTest : Attribute
    {
    }
}
