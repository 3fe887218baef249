/*
 * File-system facade offering path lookups, JSON loading, unzip, write, append and delete helpers,
 * plus a low-storage flag and the local storage root folder.
 */
using System.Collections.Generic;

namespace Cytebex.Services.Platform.File
{
    public interface IFileSystem
    {
        bool IsStorageMemoryLow { get; }
        IFolder LocalStorage { get; }

        bool FileExists(string filePath);
        IFile GetFileFromPath(string path);
        IFolder GetFolderFromPath(string path);
        string GetUrlFromPath(string filePath);
        T LoadJsonFromFile<T>(string path);
        bool Unzip(byte[] fileData, string targetDirectory);
        /// <summary>
        /// The three overloads write bytes, lines or text, the same content forms as IFile's
        /// WriteAllBytes, WriteAllLines and WriteAllText.
        /// </summary>
        void WriteToFile(string filePath, byte[] bytes);
        void WriteToFile(string filePath, IEnumerable<string> contents);
        void WriteToFile(string filePath, string contents);
        void AppendToFile(string filePath, IEnumerable<string> lines);
        /// <summary>
        /// WriteSR and WriteLog return a string, unlike the void WriteToFile overloads.
        /// </summary>
        string WriteSR(string directoryPath, string fileName, byte[] data);
        string WriteLog(string directoryPath, string fileName, string data);
        void DeleteFile(string fileName);
    }
}
