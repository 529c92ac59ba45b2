using System;
using System.IO;

namespace AQFramework.Utilities
{
	public class FileFolder
	{
		/// <summary>
		/// Lấy path chứa chương trình từ assembly 
		/// </summary>
		/// <returns></returns>
		public static string GetCurrentExePath()
		{
			// CodeBase is a file URI, and LocalPath turns it into a normal file system path.
			string url = new Uri(typeof(FileFolder).Assembly.CodeBase).LocalPath;
			return new FileInfo(url).DirectoryName;
		}

		/// <summary>
		/// Lấy path chứa folder chương trình từ assembly 
		/// </summary>
		/// <returns></returns>
		public static string GetParentCurrentExePath()
		{
			string exePath = GetCurrentExePath();
			// Cuts the path at the last separator to get the parent folder.
			return exePath.Substring(0, exePath.LastIndexOf(Path.DirectorySeparatorChar));
		}


		/// <summary>
		/// Kiêm tra sự tồn tại của 1 file và tạo mới nếu không có.
		/// </summary>
		/// <param name="FilePath">Đường dẫn tuyệt đối đến file</param>
		/// <returns></returns>
		public static bool CreateNotExistFile(string FilePath)
		{
			if (!File.Exists(FilePath))
			{
				// Returns false whenever the file did not exist, even after it has been created
				// with an empty configuration element.
				string folderPath = FilePath.Substring(0, FilePath.LastIndexOf(Path.DirectorySeparatorChar));
				if (CheckFolder(folderPath)) File.WriteAllText(FilePath, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration />");
				return false;
			}
			else return true;
		}

		/// <summary>
		/// Kiêm tra sự tồn tại của 1 folder và tạo mới nếu cần thiết
		/// </summary>
		/// <param name="Path">path tuyệt đối của folder</param>
		/// <returns></returns>
		public static bool CheckFolder(string Path)
		{
			if (string.IsNullOrEmpty(Path)) return false;

			if (!Directory.Exists(Path))
			{
				try
				{
					string parentPath = Path.Substring(0, Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
					// Missing ancestors are created first, from the top of the path down.
					if (CheckFolder(parentPath))
					{
						Directory.CreateDirectory(Path);
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}
			return true;
		}

		public static bool IsFileinUse(string file_)
		{
			if (File.Exists(file_))
			{
				FileInfo file = new FileInfo(file_);
				FileStream stream = null;
				try
				{
					// An exclusive read-write open fails with IOException while another handle is
					// open. A missing file reports false.
					stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
				}
				catch (IOException)
				{
					//the file is unavailable because it is:
					//still being written to
					//or being processed by another thread
					//or does not exist (has already been processed)
					return true;
				}
				finally
				{
					if (stream != null) stream.Close();
				}
			}
			//file is not locked
			return false;
		}
	}
}
