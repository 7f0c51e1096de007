/*
 * The file and directory operations that importing code uses through Program. FileSystem
 * implements them over System.IO.
 */
using System;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public interface IFileSystem
    {
        bool FileExists(string path);

        bool DirectoryExists(string path);

        void CreateDirectory(string path);

        void DeleteDirectory(string path, bool recursive);

        void DeleteFile(string path);

        void MoveFile(string source, string destination);

        void RenameDirectory(string source, string destination);

        long GetFileSize(string path);

        DateTime GetLastModifiedDate(string path);

        void SetLastModifiedDate(string path, DateTime lastModified);

        /// <summary>
        /// Keeps the file but leaves it empty.
        /// </summary>
        void TruncateFileToZeroBytes(string path);
    }
}
