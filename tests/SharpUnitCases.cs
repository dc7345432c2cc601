/*
 * Finds every concrete SharpUnit.TestCase subclass in the game assembly and turns each [UnitTest]
 * method into an xUnit theory case. Each case is passed as a type name and method name pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

// Runs every [UnitTest] method of the first commit's own SharpUnit TestCase classes.
public class SharpUnitCases
{
    static readonly Assembly game = typeof(RaceTimeUtil).Assembly;

    public static IEnumerable<object[]> Cases() =>
        game.GetTypes()
            .Where(t => typeof(SharpUnit.TestCase).IsAssignableFrom(t) && !t.IsAbstract)
            .SelectMany(t => t.GetMethods().Where(m => m.IsDefined(typeof(SharpUnit.UnitTest), true)))
            .Select(m => new object[] { m.DeclaringType.Name, m.Name });

    [Theory]
    [MemberData(nameof(Cases))]
    public void Run(string type, string method)
    {
        // Types are matched by simple name with Single, so two types sharing a name would throw.
        var testCase = (SharpUnit.TestCase)Activator.CreateInstance(game.GetTypes().Single(t => t.Name == type));
        testCase.SetUp();
        // The reflection wrapper is unwrapped so xUnit reports the test's own exception, and
        // TearDown runs whether or not it passed.
        try { game.GetTypes().Single(t => t.Name == type).GetMethod(method).Invoke(testCase, null); }
        catch (TargetInvocationException e) { throw e.InnerException; }
        finally { testCase.TearDown(); }
    }
}
