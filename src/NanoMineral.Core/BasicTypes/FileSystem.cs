/*
 * Implements IFileSystem by forwarding each member to the matching System.IO call on File,
 * Directory or FileInfo. Code that takes the interface can be given another implementation.
 */
using System;
using System.IO;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public class FileSystem : IFileSystem
    {
        public bool FileExists(string path) => File.Exists(path);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

        public void DeleteFile(string path) => File.Delete(path);

        public void MoveFile(string source, string destination) => File.Move(source, destination);

        public void RenameDirectory(string source, string destination) => Directory.Move(source, destination);

        /// <summary>
        /// Length in bytes, read from a fresh FileInfo. A missing file throws.
        /// </summary>
        public long GetFileSize(string path) => new FileInfo(path).Length;

        public DateTime GetLastModifiedDate(string path) => File.GetLastWriteTime(path);

        public void SetLastModifiedDate(string path, DateTime lastModified) => File.SetLastWriteTime(path, lastModified);

        public void TruncateFileToZeroBytes(string path)
        {
            // FileMode.Truncate opens an existing file and cuts it to zero bytes. Disposing the
            // stream at once completes this, and a missing file throws.
            using (new FileStream(path, FileMode.Truncate))
            {
            }
        }
    }
}
