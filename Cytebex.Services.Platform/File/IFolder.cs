/*
 * Abstracts a directory that creates, looks up, lists and checks files and subfolders, and can
 * delete itself.
 */
using System.Collections.Generic;
using System.IO;

namespace Cytebex.Services.Platform.File
{
    public interface IFolder
    {
        string Name { get; }
        string FullPath { get; }

        IFile CreateFile(string name, CollisionOption collisonOption);
        IFile GetFile(string name);
        /// <summary>
        /// By default lists every file in this folder only; pass SearchOption.AllDirectories to
        /// include subfolders.
        /// </summary>
        IList<IFile> GetFiles(string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly);
        bool CheckFileExists(string name);
        IFolder CreateFolder(string name, CollisionOption collisonOption);
        IFolder GetFolder(string name);
        IList<IFolder> GetFolders();
        bool CheckFolderExists(string name);
        void Delete();
    }
}
