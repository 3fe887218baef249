using System.Collections.Generic;
using System.IO;

namespace Cytebex.Platform.File
{
    /// <summary>
    /// A folder in app storage. Names passed in may hold a relative path below this folder.
    /// </summary>
    public interface IFolder
    {
        /// <summary>
        /// Name of this folder.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Full path of this folder.
        /// </summary>
        string FullPath { get; }

        /// <summary>
        /// Creates a file in the current folder with the specified name 
        /// </summary>
        /// <param name="name">Name of the file. May contain another relative path as well.</param>
        /// <param name="collisonOption">Optional collision option that specified action to take if a file exists of the specified name already.</param>
        IFile CreateFile(string name, CollisionOption collisonOption);

        /// <summary>
        /// get a file by its name 
        /// </summary>
        /// <param name="name">Name of the file. May contain another relative path as well.</param>
        IFile GetFile(string name);

        /// <summary>
        /// Gets the files in the current folder.
        /// </summary>
        IList<IFile> GetFiles(string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly);

        /// <summary>
        /// Checks the file exists in the folder
        /// </summary>
        /// <param name="name">Name of the file</param>
        /// <returns>true if file exists, false if it does not exists</returns>
        bool CheckFileExists(string name);

        /// <summary>
        /// Creates a file in the current folder with the specified name 
        /// </summary>
        /// <param name="name">Name of the folder. May contain another relative path as well.</param>
        /// <param name="collisonOption">Optional collision option that specified action to take if a folder exists of the specified name already.</param>
        IFolder CreateFolder(string name, CollisionOption collisonOption);

        /// <summary>
        /// Gets the subfolder with specified name in the current folder 
        /// </summary>
        /// <param name="name">Name of the subfolder</param>
        IFolder GetFolder(string name);

        /// <summary>
        /// Gets a list of subfolders.
        /// </summary>
        IList<IFolder> GetFolders();

        /// <summary>
        /// Checks the folder exists in the folder
        /// </summary>
        /// <param name="name">Name of the folder</param>
        /// <returns>true if exists, false if it does not exists</returns>
        bool CheckFolderExists(string name);

        /// <summary>
        /// Removes this folder.
        /// </summary>
        void Delete();
    }
}
