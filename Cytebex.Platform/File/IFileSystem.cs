using System.Collections.Generic;
using System.IO;
namespace Cytebex.Platform.File
{
    /// <summary>
    /// File access for the app's storage. Paths are strings resolved by the implementation.
    /// </summary>
    public interface IFileSystem
    {
        bool IsStorageMemoryLow { get; }

        /// <summary>
        /// Resolve a folder that represents the local storage for this app. Users have no
        ///  direct knowledge of this folder and cannot access data directly.
        /// </summary>
        IFolder LocalStorage { get; }

        bool FileExists(string filePath);

        bool DirectoryExists(string path);

        IFile GetFileFromPath(string path);

        IFolder GetFolderFromPath(string path);

        string GetUrlFromPath(string filePath);

        /// <summary>
        /// T is the type the JSON is deserialized into.
        /// </summary>
        T LoadJsonFromFile<T>(string path);

        /// <summary>
        /// fileData holds the whole archive in memory. Returns whether extraction succeeded.
        /// </summary>
        bool Unzip(byte[] fileData, string targetDirectory);

        /// <summary>
        /// Three overloads write bytes, lines or text to the same kind of path.
        /// </summary>
        void WriteToFile(string filePath, byte[] bytes);

        void WriteToFile(string filePath, IEnumerable<string> contents);

        void WriteToFile(string filePath, string contents);

        /// <summary>
        /// Adds lines to the end of the file, unlike WriteToFile.
        /// </summary>
        void AppendToFile(string filePath, IEnumerable<string> lines);

        /// <summary>
        /// Returns a string built from directoryPath and fileName.
        /// </summary>
        string WriteSR(string directoryPath, string fileName, byte[] data);

        /// <summary>
        /// Like WriteSR, but takes text data instead of bytes.
        /// </summary>
        string WriteLog(string directoryPath, string fileName, string data);

        void DeleteFile(string fileName);

        /// <summary>
        /// Uncompresses zipped string via GZipStrem
        /// </summary>
        string UnzipUsingGZip(byte[] data);

        /// <summary>
        /// Read all the data in bytes.
        /// </summary>
        byte[] ReadAllBytes(string fileName);
    }
}
