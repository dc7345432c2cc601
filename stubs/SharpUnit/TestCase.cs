// Stand-in for SharpUnit.TestCase (SharpUnit unit-test framework, not available here): a test class's base,
// with the set-up and tear-down a runner calls around each [UnitTest] method.
namespace SharpUnit
{
    public abstract class TestCase
    {
        public virtual void SetUp()
        {
        }

        public virtual void TearDown()
        {
        }
    }
}
