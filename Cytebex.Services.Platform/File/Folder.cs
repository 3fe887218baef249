using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cytebex.Services.Platform.File
{
    /// <summary>
    /// A folder on the device's file system. Folders the app makes can be deleted; a folder given
    /// with isAppFolder false, such as the local storage root, cannot.
    /// </summary>
    public class Folder : IFolder
    {
        private readonly bool isAppFolder;

        public Folder(string path, bool isAppFolder = true)
        {
            FullPath = path;
            Name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            this.isAppFolder = isAppFolder;
        }

        public string Name { get; }

        public string FullPath { get; }

        /// <summary>
        /// Creates an empty file, or settles an existing one by collisonOption.
        /// </summary>
        public IFile CreateFile(string name, CollisionOption collisonOption)
        {
            var path = Path.Combine(FullPath, name);
            if (System.IO.File.Exists(path))
            {
                switch (collisonOption)
                {
                    case CollisionOption.OpenIfExists:
                        return new File(path);
                    case CollisionOption.FailIfExists:
                        throw new IOException("File already exists: " + path);
                    case CollisionOption.GenerateUniqueName:
                        path = UniquePath(path, System.IO.File.Exists);
                        break;
                }
            }

            // ReplaceExisting truncates the file that is there.
            System.IO.File.Create(path).Dispose();
            return new File(path);
        }

        /// <summary>
        /// Null when there is no such file.
        /// </summary>
        public IFile GetFile(string name)
        {
            return CheckFileExists(name) ? new File(Path.Combine(FullPath, name)) : null;
        }

        public IList<IFile> GetFiles(string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            return Directory.GetFiles(FullPath, searchPattern, searchOption).Select(path => (IFile)new File(path)).ToList();
        }

        public bool CheckFileExists(string name)
        {
            return System.IO.File.Exists(Path.Combine(FullPath, name));
        }

        /// <summary>
        /// Creates the folder, or settles an existing one by collisonOption.
        /// </summary>
        public IFolder CreateFolder(string name, CollisionOption collisonOption)
        {
            var path = Path.Combine(FullPath, name);
            if (Directory.Exists(path))
            {
                switch (collisonOption)
                {
                    case CollisionOption.OpenIfExists:
                        return new Folder(path);
                    case CollisionOption.FailIfExists:
                        throw new IOException("Folder already exists: " + path);
                    case CollisionOption.GenerateUniqueName:
                        path = UniquePath(path, Directory.Exists);
                        break;
                    case CollisionOption.ReplaceExisting:
                        Directory.Delete(path, true);
                        break;
                }
            }

            Directory.CreateDirectory(path);
            return new Folder(path);
        }

        /// <summary>
        /// Null when there is no such folder.
        /// </summary>
        public IFolder GetFolder(string name)
        {
            return CheckFolderExists(name) ? new Folder(Path.Combine(FullPath, name)) : null;
        }

        public IList<IFolder> GetFolders()
        {
            return Directory.GetDirectories(FullPath).Select(path => (IFolder)new Folder(path)).ToList();
        }

        public bool CheckFolderExists(string name)
        {
            return Directory.Exists(Path.Combine(FullPath, name));
        }

        /// <summary>
        /// Deletes the folder with everything in it.
        /// </summary>
        public void Delete()
        {
            if (!isAppFolder)
            {
                throw new IOException("The folder is not the app's to delete: " + FullPath);
            }

            Directory.Delete(FullPath, true);
        }

        /// <summary>
        /// The first free path of the form "name (2).ext", "name (3).ext", ...
        /// </summary>
        internal static string UniquePath(string path, System.Func<string, bool> exists)
        {
            var folder = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            var number = 2;
            while (exists(path))
            {
                path = Path.Combine(folder, $"{name} ({number++}){extension}");
            }

            return path;
        }
    }
}
