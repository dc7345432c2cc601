/*
 * Tests MutableDictionary's loosely typed indexer. Values of any type go in by key and come back
 * castable to their type. A missing key can be read and given a default, and nested dictionaries
 * and lists can be indexed through.
 */
using System.Collections.Generic;
using Drasania.Net;
using SharpUnit;

public class MutableDictionary_Test : TestCase
{
	private MutableDictionary @this;

	public MutableDictionary_Test()
	{
	}

	public override void SetUp()
	{
		@this = new MutableDictionary();
	}

	public override void TearDown()
	{
		@this = null;
	}

	[UnitTest]
	public void TestAddString()
	{
		@this["test"] = "somestring";
		Assert.Equal("somestring", (string)@this["test"]);
	}

	[UnitTest]
	public void TestAddInt()
	{
		@this["test"] = 1234;
		Assert.Equal(1234, (int)@this["test"]);
	}

	[UnitTest]
	public void TestCheckForNonExistingEntry()
	{
		Assert.False(@this.HasKey("test"));
	}

	[UnitTest]
	public void TestCheckForExistingEntry()
	{
		@this["test"] = 1234;
		Assert.True(@this.HasKey("test"));
	}

	[UnitTest]
	public void TestGetStringWithDefaultValue()
	{
		@this["test"] = "somestring";
		Assert.Equal("somestring", @this["test"].WithDefault("defaultstring"));
		// Reading the missing key "nope" does not throw; WithDefault then supplies the fallback
		// value.
		Assert.Equal("defaultstring", @this["nope"].WithDefault("defaultstring"));
	}

	[UnitTest]
	public void TestDictInDict()
	{
		var d2 = new MutableDictionary();
		d2["key"] = "somevalue";
		@this["test"] = d2;

		// We should now get a dict back
		Assert.Equal("somevalue", (string)@this["test"]["key"]);
	}

	[UnitTest]
	public void TestArrayInDict()
	{
		var arr = new List<object>();
		arr.Add("somevalue");
		// An int index on this entry reaches into the stored List<object>.
		@this["test"] = arr;

		// We should now get a list back
		Assert.Equal("somevalue", (string)@this["test"][0]);
	}
}
