using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Cytebex.Services.Platform;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Workflow.SessionRecord;

namespace PatientApp.PIM.DeviceProfileExecution
{
    /// <summary>
    ///     Contains NGQ data sets and is stored and uploaded in zipped format
    /// </summary>
    public class NgqSessionRecord
    {
        public const string RawDeviceDataFileName = "RawDeviceData.xml";
        public const string DimScriptsFileName = "DeviceInteractionScripts.json";
        public const string DataSetsDirectoryName = "DataSets";
        public const string StatusFileName = "Status.json";
        /// <summary>
        /// HH is 24-hour and the stamp has no colons, so it fits in zip entry paths: always 19
        /// characters, e.g. "2xxx-xx-xx_14-05-09" shape.
        /// </summary>
        public const string FileNameTimeStampFormat = "yyyy-MM-dd_HH-mm-ss";

        public SessionData SessionData { get; set; }
        public string Id { get; private set; }
        public string RawDeviceData { get; set; }
        public string DeviceInteractionScripts { get; set; }
        public string Status { get; set; }
        public byte[] ZippedData { get; private set; }

        public override string ToString()
        {
            return $"Session Record [Id={Id}]";
        }

        /// <summary>
        ///     Zips string data
        /// </summary>
        /// <returns>true if zipping was successful</returns>
        public bool CreateAndZip()
        {
            Log.Debug($"[{nameof(NgqSessionRecord)}.{nameof(CreateAndZip)}]");
            var toReturn = false;

            // Only SessionData and RawDeviceData are required. Status and DeviceInteractionScripts
            // may be null or empty; ZipContent then leaves those entries out.
            if (SessionData == null || string.IsNullOrEmpty(RawDeviceData))
            {
                Log.Error($"Invalid data received: '{SessionData != null}','{!string.IsNullOrEmpty(RawDeviceData)}'");
                // Returns before Id is set, so a rejected call leaves Id and ZippedData as they
                // were.
                return toReturn;
            }

            // use the session date/time to form part of file path
            var dateTimeStamp = SessionData.DateTime.ToString(FileNameTimeStampFormat);

            // create unique session ID for uploading, used by cloud interface
            Id = Guid.NewGuid().ToString();

            // create uploading path from serial number, model number and session date/time
            var zipContentPath = Path.Combine(SessionData.SerialNumber, SessionData.ModelNumber, dateTimeStamp);

            // add files
            var zipFileContents = CreateZipContent(zipContentPath);

            // zip content, indicate success/failure
            if (zipFileContents != null)
            {
                var data = ZipContent(zipFileContents);
                if (data != null)
                {
                    // ZippedData is replaced only on success. By now Id already holds a new GUID
                    // even if zipping fails, so a failed retry leaves a new Id next to the
                    // previous archive.
                    ZippedData = data;
                    toReturn = true;
                }
                else
                {
                    Log.Error("Failed to zip content");
                }
            }
            else
            {
                Log.Error("Unable to create zip content");
            }

            return toReturn;
        }

        /// <summary>
        ///     Creates the zip content
        /// </summary>
        /// <returns>file contents to be zipped as strings</returns>
        private List<BufferedFileType> CreateZipContent(string zipContentPath)
        {
            Log.Debug($"[{nameof(NgqSessionRecord)}.{nameof(CreateZipContent)}]");

            // three files to be compressed, where data is read from when compressing
            var rawDataFileFullName = Path.Combine(zipContentPath, DataSetsDirectoryName, RawDeviceDataFileName);
            // Entry names look like "{serial}/{model}/{stamp}/Status.json". The raw data goes one
            // level deeper, under DataSets.
            var statusFileFullName = Path.Combine(zipContentPath, StatusFileName);
            var dimScriptsFileFullName = Path.Combine(zipContentPath, DimScriptsFileName);

            Log.Debug($"[{nameof(NgqSessionRecord)}.{nameof(CreateZipContent)}] - statusFile=['{statusFileFullName}'] {Status}");

            // The list order is the order of the entries in the archive.
            return new List<BufferedFileType>
            {
                new BufferedFileType(RawDeviceData, rawDataFileFullName),
                new BufferedFileType(Status, statusFileFullName),
                new BufferedFileType(DeviceInteractionScripts, dimScriptsFileFullName)
            };
        }

        /// <summary>
        ///     Zips NGQ data result into an in-memory zip archive.
        /// </summary>
        /// <returns>the zipped data, or null if zipping failed</returns>
        private byte[] ZipContent(List<BufferedFileType> zipFileContents)
        {
            Log.Debug($"[{nameof(NgqSessionRecord)}.{nameof(ZipContent)}]");

            byte[] toReturn = null;

            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    // leaveOpen is true so memoryStream can still be read after the archive is
                    // disposed. Disposing the archive writes the zip directory, so ToArray must
                    // come after this block.
                    using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                    {
                        // Files with null or empty content get no entry at all, not an empty one.
                        foreach (var bufferedFileType in zipFileContents)
                        {
                            // Determine if no content to compress
                            if (string.IsNullOrEmpty(bufferedFileType.Content))
                                continue;

                            using (var entryStream =
                                archive.CreateEntry(bufferedFileType.FileName, CompressionLevel.Optimal).Open())
                            using (var binaryWriter = new BinaryWriter(entryStream, new UTF8Encoding(false)))
                            {
                                Log.Debug($"[{nameof(NgqSessionRecord)}.{nameof(ZipContent)}] - writing content for '{bufferedFileType.FileName}'");
                                binaryWriter.Write(bufferedFileType.Content.Utf8Encode());
                            }
                        }
                    }

                    Log.Debug($"[{nameof(NgqSessionRecord)}.{nameof(ZipContent)}] - archive complete");
                    toReturn = memoryStream.ToArray();
                    Log.Info($"Uploaded payload created [length={toReturn?.Length}]");
                }
            }
            catch (IOException ex)
            {
                // Only IOException is caught and turns into a null return. Any other exception
                // goes to the caller of CreateAndZip.
                Log.Error("Unable to create zip archive", ex);
            }

            // RawDeviceData cannot be null here, because the only caller checks it first.
            Log.Info($"Upload size estimate [rawDataLen={RawDeviceData.Length},uploadDataLen={toReturn?.Length}]");

            return toReturn;
        }

        /// <summary>
        /// Simple class for representing fully qualified file name and content
        /// for data to be buffered and compressed
        /// </summary>
        private class BufferedFileType
        {
            /// <summary>
            /// The content comes first and the entry name second.
            /// </summary>
            public BufferedFileType(string content, string fileName)
            {
                Content = content;
                FileName = fileName;
            }

            public string Content { get; set; }
            public string FileName { get; set; }
        }
    }
}
