/*
 * Tests AtomicFileWriter.Open as a writable stream for a path in two cases: when the file does not
 * exist yet, and when it is overwritten with longer text. A separate test checks File.Replace
 * moving one file's content onto another.
 */
using System;
using System.IO;
using Drasania.Net;
using SharpUnit;

internal class AtomicFileWriter_Test : TestCase
{

	public AtomicFileWriter_Test ()
	{
	}

	public override void SetUp()
	{
	}

	public override void TearDown()
	{
	}

	[UnitTest]
	public void TestAtomicWriting()
	{
		string path = Paths.CreateTempFile();
		
		// Make sure the file does not exists first
		if (File.Exists(path))
		{
			// Removing the temp file makes the first write cover the case of a file that does not
			// exist yet.
			File.Delete(path);
		}

		using (AtomicFileWriter w = AtomicFileWriter.Open(path))
		{
			using (StreamWriter writer = new StreamWriter(w))
			{
				writer.Write("this is a test text");
			}
		}

		Assert.True(File.Exists(path));
		
		string t1 = File.ReadAllText(path);
		Assert.True(t1.Equals("this is a test text"));

		using (AtomicFileWriter w = AtomicFileWriter.Open(path))
		{
			using (StreamWriter writer = new StreamWriter(w))
			{
				// The second, longer text must replace the first one entirely, which the exact
				// comparison below checks.
				writer.Write("this is a another test text that is not the same as the previous");
			}
		}
		
		Assert.True(File.Exists(path));
		string t2 = File.ReadAllText(path);
		Assert.True(t2.Equals("this is a another test text that is not the same as the previous"));


		// Cleanup
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}

	[UnitTest]
	public void TestUsage()
	{
		string path = Paths.CreateTempFile();

		// Make sure the file does not exists first
		if (File.Exists(path))
		{
			File.Delete(path);
		}

		// Here the StreamWriter alone owns the AtomicFileWriter. Disposing a StreamWriter also
		// closes the stream passed to it by default, so no separate using is needed.
		using (StreamWriter writer = new StreamWriter(AtomicFileWriter.Open(path)))
		{
			writer.Write("this is a test text");
		}
				
		Assert.True(File.Exists(path));
		
		string t1 = File.ReadAllText(path);
		Assert.True(t1.Equals("this is a test text"));
		
		using (StreamWriter writer = new StreamWriter(AtomicFileWriter.Open(path)))
		{
			writer.Write("this is a another test text that is not the same as the previous");
		}

		Assert.True(File.Exists(path));
		string t2 = File.ReadAllText(path);
		Assert.True(t2.Equals("this is a another test text that is not the same as the previous"));

		
		// Cleanup
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}

	[UnitTest]
	public void TestReplace()
	{
		string firstPath = Paths.CreateTempFile();
		string secondPath = Paths.CreateTempFile();

		const string firstContent = "apa";
		const string secondContent = "the brown fox jumps over the lazy dog";
		
		File.WriteAllText(firstPath, firstContent);
		File.WriteAllText(secondPath, secondContent);
		
		// Moves the first file's content onto secondPath without making a backup; the first path
		// no longer exists afterwards.
		File.Replace(firstPath, secondPath, null);
		
		Assert.Equal(File.ReadAllText(secondPath), firstContent);
		
		Assert.False(File.Exists(firstPath));
		
		// Cleanup
		File.Delete(firstPath);
		// The preceding delete of firstPath, which Replace already removed, does not throw,
		// because File.Delete ignores a missing file.
		File.Delete(secondPath);
	}
}
