/*
 * Abstracts a single file: its name and path, stream access, rename, move, delete and
 * whole-content writes.
 */
using System.IO;

namespace Cytebex.Services.Platform.File
{
    public interface IFile
    {
        string Name { get; }
        string FullPath { get; }
        FileInfo FileInfo { get; }

        Stream Open(FileAccess fileAccess);
        /// <summary>
        /// Rename defaults to FailIfExists but Move defaults to ReplaceExisting, so an existing
        /// target is treated differently unless an option is passed.
        /// </summary>
        void Rename(string newName, CollisionOption collisonOption = CollisionOption.FailIfExists);
        void Move(string newPath, CollisionOption collisonOption = CollisionOption.ReplaceExisting);
        void Delete();
        void WriteAllBytes(byte[] bytes);
        void WriteAllLines(System.Collections.Generic.IEnumerable<string> contents);
        void WriteAllText(string contents);
    }
}
