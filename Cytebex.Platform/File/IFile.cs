using System.Collections.Generic;
using System.IO;

namespace Cytebex.Platform.File
{
    /// <summary>
    /// A file in app storage. Rename and Move have different default collision handling.
    /// </summary>
    public interface IFile
    {
        /// <summary>
        /// Name of this file.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Full path of this file.
        /// </summary>
        string FullPath { get; }

        /// <summary>
        /// Get the file information.
        /// </summary>
        FileInfo FileInfo { get; }

        /// <summary>
        /// Method to get opened file stream to retrieve file content
        /// </summary>
        /// <param name="fileAccess">Optional File Access type Read, Write or ReadWrite</param>
        /// <returns>File stream object</returns>
        Stream Open(FileAccess fileAccess);

        /// <summary>
        /// Renames this file
        /// </summary>
        /// <param name="newName">New name of the file.</param>
        /// <param name="collisonOption">Optional collision option that specified action to take if a file exists of the specified location already.</param>
        void Rename(string newName, CollisionOption collisonOption = CollisionOption.FailIfExists);

        /// <summary>
        /// Moves this file to new location
        /// </summary>
        /// <param name="newPath">New path of the file.</param>
        /// <param name="collisonOption">Optional collision option that specified action to take if a file exists of the specified location already.</param>
        void Move(string newPath, CollisionOption collisonOption = CollisionOption.ReplaceExisting);

        /// <summary>
        /// Delete this file
        /// </summary>
        void Delete();

        /// <summary>
        /// Writes given data to the file
        /// </summary>
        void WriteAllBytes(byte[] bytes);

        /// <summary>
        /// Writes lines from the string Enumerator to the file
        /// </summary>
        void WriteAllLines(IEnumerable<string> contents);

        /// <summary>
        /// Writes all text to the the file
        /// </summary>
        void WriteAllText(string contents);
    }
}
