/*
 * Checks the FileFolder helpers against the real file system, in a fresh temp directory for each
 * test: the executable path lookups, nested folder creation, one-time config file creation and
 * detection of a file that is held open.
 */
using AQFramework.Utilities;
using System.IO;
using Xunit;

namespace AQFramework.Tests
{
	public class FileFolderTests
	{
		private readonly string folder = Directory.CreateTempSubdirectory("aqtest").FullName;

		[Fact]
		public void GetCurrentExePath_IsTheAssemblyFolderAndItsParent()
		{
			string exePath = Path.GetDirectoryName(typeof(FileFolder).Assembly.Location);
			Assert.Equal(exePath, FileFolder.GetCurrentExePath());
			Assert.Equal(Directory.GetParent(exePath).FullName, FileFolder.GetParentCurrentExePath());
		}

		[Fact]
		public void CheckFolder_CreatesMissingParentsOrRefusesEmptyPath()
		{
			string path = Path.Combine(folder, "a", "b", "c");
			Assert.True(FileFolder.CheckFolder(path));
			Assert.True(Directory.Exists(path));
			Assert.False(FileFolder.CheckFolder(""));
		}

		[Fact]
		public void CreateNotExistFile_WritesConfigurationOnce()
		{
			string file = Path.Combine(folder, "cfg", "app.config");
			// False means the file did not exist, so it and its missing cfg folder are created and
			// filled with an empty configuration document. The second call finds the file and
			// returns true.
			Assert.False(FileFolder.CreateNotExistFile(file));
			Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration />", File.ReadAllText(file));
			Assert.True(FileFolder.CreateNotExistFile(file));
		}

		[Fact]
		public void IsFileinUse_IsTrueOnlyWhileLocked()
		{
			string file = Path.Combine(folder, "lock.txt");
			Assert.False(FileFolder.IsFileinUse(file));
			File.WriteAllText(file, "x");
			// FileShare.None denies all other opens until this stream is disposed; a file that
			// does not exist counts as not in use.
			using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				Assert.True(FileFolder.IsFileinUse(file));
			}
			Assert.False(FileFolder.IsFileinUse(file));
		}
	}
}
