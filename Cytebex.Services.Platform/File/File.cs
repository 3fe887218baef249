using System.Collections.Generic;
using System.IO;

namespace Cytebex.Services.Platform.File
{
    /// <summary>
    /// A file on the device's file system, named by its full path. The file need not exist yet:
    /// the Write methods create it.
    /// </summary>
    public class File : IFile
    {
        public File(string path)
        {
            FullPath = path;
        }

        public string Name => Path.GetFileName(FullPath);

        /// <summary>
        /// Follows the file when it is renamed or moved.
        /// </summary>
        public string FullPath { get; private set; }

        public FileInfo FileInfo => new FileInfo(FullPath);

        /// <summary>
        /// Read opens an existing file; Write and ReadWrite create it when it is missing.
        /// </summary>
        public Stream Open(FileAccess fileAccess)
        {
            return new FileStream(FullPath, fileAccess == FileAccess.Read ? FileMode.Open : FileMode.OpenOrCreate, fileAccess);
        }

        public void Rename(string newName, CollisionOption collisonOption = CollisionOption.FailIfExists)
        {
            Move(Path.Combine(Path.GetDirectoryName(FullPath), newName), collisonOption);
        }

        /// <summary>
        /// With OpenIfExists an existing target is kept and this file stays where it is.
        /// </summary>
        public void Move(string newPath, CollisionOption collisonOption = CollisionOption.ReplaceExisting)
        {
            if (System.IO.File.Exists(newPath))
            {
                switch (collisonOption)
                {
                    case CollisionOption.OpenIfExists:
                        return;
                    case CollisionOption.FailIfExists:
                        throw new IOException("File already exists: " + newPath);
                    case CollisionOption.GenerateUniqueName:
                        newPath = Folder.UniquePath(newPath, System.IO.File.Exists);
                        break;
                }
            }

            System.IO.File.Move(FullPath, newPath, collisonOption == CollisionOption.ReplaceExisting);
            FullPath = newPath;
        }

        public void Delete()
        {
            System.IO.File.Delete(FullPath);
        }

        public void WriteAllBytes(byte[] bytes)
        {
            System.IO.File.WriteAllBytes(FullPath, bytes);
        }

        public void WriteAllLines(IEnumerable<string> contents)
        {
            System.IO.File.WriteAllLines(FullPath, contents);
        }

        public void WriteAllText(string contents)
        {
            System.IO.File.WriteAllText(FullPath, contents);
        }
    }
}
