/*
 * File storage scoped to a subpath given to Open; reports bytes used and offers text read and
 * write, existence checks, creation, deletion and pattern listing.
 */
namespace Telerik.Analytics.Interfaces
{
    internal interface IFileSystem
    {
        void Open(string subpath, IRichLogger log);
        void Close();
        bool IsOpen { get; }
        long StorageUsedInBytes { get; }
        bool WriteAllText(string filename, string text);
        string ReadAllText(string filename);
        bool FileExists(string filename);
        bool CreateFile(string filename);
        void DeleteFile(string filename);
        string[] GetFiles(string searchPattern);
    }
}
