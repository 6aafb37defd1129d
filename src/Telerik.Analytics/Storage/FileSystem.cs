/*
 * Stores this library's files in a folder under "telerik" inside the assembly's user-scoped
 * isolated storage. Each call opens and disposes its own store handle. Open must succeed first:
 * until IsOpen is set, reads return an empty string, writes and creates return false, and queries
 * return zero or no names. Each operation except Open serializes on one lock and runs inside
 * CodeUtil.SafeExpr or SafeAction, with the fallback value given at each call. Callers pass bare
 * names or wildcard patterns, which are joined to the folder path.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Utility;

using CodeUtil = Telerik.Analytics.Utility.CodeUtil;

namespace Telerik.Analytics.Storage
{
	/// <summary>
	/// Filesystem API that uses Isolated Storage and is thread-safe against itself.
	/// Note that at present it uses an isolated folder for every instance of the 
	/// Monitor component. This is fine since the per-app quota 'wastefulness' is
	/// not a problem for this library. If however we ever want to allow multiple
	/// static instances operating on the same storage, we could move IsolatedStorage
	/// to a singleton (it already performs fine locking _internally_ so no need for
	/// refcounting etc.).
	/// </summary>
	internal class FileSystem : IFileSystem
	{
		private const string AnalyticsBasePath = "telerik";

		private readonly object _storageLock = new object();
		private string          _subpath = null;

		public void Open(string subpath, IRichLogger log)
		{
			// A null subpath becomes "", so files then live directly in "telerik"; a subpath
			// "app1" gives "telerik" combined with "app1".
			_subpath = Path.Combine( AnalyticsBasePath, subpath ?? "" );

			try
			{
				using (IsolatedStorageFile isf = OpenDefaultIsolatedStorage())
				{
					// basepath will be nested properly by excluding the
					// final directory, and recursively
					isf.CreateDirectory(_subpath);
				}

				// IsOpen is set only after the directory exists; on failure the error is logged
				// and the instance stays closed.
				IsOpen = true;
			}
			catch (Exception ex)
			{
				log.LogErrorF("Failed to access data directory '{0}': {1}", _subpath, ex.Message);
			}
		}

		public void Close()
		{
			// Clearing the flag under the lock lets an operation already holding the lock finish
			// against an open store.
			CodeUtil.SafeAction(
				() => { lock (_storageLock) { IsOpen = false; } });
		}

		public bool IsOpen { get; private set; }

		public long StorageUsedInBytes
		{
			get
			{
				return CodeUtil.SafeExpr(() =>
				{
					lock (_storageLock)
					{
						if (!IsOpen)
							return 0;

						long totalSize = 0;
						using (IsolatedStorageFile isf = OpenDefaultIsolatedStorage())
						{
							// Only files directly in the folder are summed; nested directories are
							// not counted toward the quota.
							foreach (string filename in isf.GetFileNames(BuildFullname("*")))
							{
								using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(
									BuildFullname(filename), FileMode.Open, FileAccess.Read, FileShare.Read, isf))
								{
									totalSize += isfs.Length;
								}
							}
						}
						return totalSize;
					}
				}, 0 );
			}
		}

		public bool WriteAllText(string filename, string text)
		{
			return CodeUtil.SafeExpr(() =>
			{
				lock (_storageLock)
				{
					if (!IsOpen)
						return false;

					string fullname = BuildFullname(filename);

					// FileMode.Create truncates any existing file, so the text replaces earlier
					// contents rather than appending.
					using (IsolatedStorageFile isf = OpenDefaultIsolatedStorage())
					using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(fullname,
						FileMode.Create, FileAccess.Write, FileShare.None, isf))
					using (StreamWriter sw = new StreamWriter(isfs))
					{
						sw.Write(text);
					}

					return true;
				}
			}, false);
		}

		public string ReadAllText(string filename)
		{
			return CodeUtil.SafeExpr(() =>
			{
				lock (_storageLock)
				{
					// FileExists reaches GetFiles, which takes the same lock again; this works
					// because a C# lock is reentrant on the owning thread.
					if (!IsOpen || !FileExists(filename))
						return string.Empty;

					string fullname = BuildFullname(filename);

					using (IsolatedStorageFile isf = OpenDefaultIsolatedStorage())
					using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(fullname,
						FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read, isf))
					using (StreamReader sr = new StreamReader(isfs))
					{
						return sr.ReadToEnd();
					}
				}
			}, string.Empty);
		}

		public bool FileExists(string filename)
		{
			// The name is used as a search pattern, so a wildcard matching several files gives
			// false.
			return GetFiles(filename).Length == 1;
		}

		public bool CreateFile(string filename)
		{
			return CodeUtil.SafeExpr(() =>
			{
				lock (_storageLock)
				{
					if (!IsOpen)
						return false;

					string fullname = BuildFullname(filename);

					// CreateNew fails when the file already exists, so this acts as an exclusive
					// create.
					using (IsolatedStorageFile isf = OpenDefaultIsolatedStorage())
					using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(fullname, FileMode.CreateNew, isf))
					{
						isfs.Close();
					}

					return FileExists(filename);
				}
			}, false);
		}

		public void DeleteFile(string filename)
		{
			CodeUtil.SafeAction(() =>
			{
				lock (_storageLock)
				{
					if (!IsOpen)
						return;

					string fullname = BuildFullname(filename);

					using (IsolatedStorageFile isf = OpenDefaultIsolatedStorage())
					{
						// Requiring exactly one match skips missing files and wildcard names
						// matching many files.
						if (isf.GetFileNames(fullname).Length == 1)
							isf.DeleteFile(fullname);
					}
				}
			});
		}

		public string[] GetFiles(string searchPattern)
		{
			return CodeUtil.SafeExpr(() =>
				{
					lock (_storageLock)
					{
						string[] filenames = new string[0];
						if (!IsOpen)
							return filenames;

						string fullname = BuildFullname(searchPattern);

						using (IsolatedStorageFile isf = OpenDefaultIsolatedStorage())
							filenames = isf.GetFileNames(fullname);

						return filenames;
					}
				}, new string[0]);
		}

		private static IsolatedStorageFile OpenDefaultIsolatedStorage()
		{
			return IsolatedStorageFile.GetUserStoreForAssembly();
		}

		private string BuildFullname(string filename)
		{
			return Path.Combine(_subpath, filename);
		}
	}
}
