/*
 * Persists app log entries to disk and uploads them through azure.Insights. TrackLog only queues
 * an entry. The persistence thread takes up to 100 queued entries at a time, turns each into a
 * dictionary with AES-encrypted arguments, and appends them as JSON lines to a file named after
 * the current time bucket in the insights folder. A separate upload thread, started by
 * InitializeInsights, calls UploadAndPurgeLogs on a delay: it reads finished bucket files, hands
 * each line to TrackTrace, sends in batches, and deletes or rewrites files by the result.
 * uploadLock keeps upload and storage cleanup from working on the folder at the same time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Globalization;

using Cytebex.Config;
using Cytebex.Services.Platform.Azure;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.File;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Security;
using PatientApp.Data;

using Newtonsoft.Json;

namespace PatientApp.Cloud
{
    public partial class CloudUtil
    {
        /// <summary>
        /// Wraps an exception so Message passes through unchanged, while StackTrace comes back
        /// AES-encrypted under the AliasAesExternal alias and Base64-encoded. StackTrace is null
        /// when the wrapped exception has no trace or encryption gives no bytes.
        /// </summary>
        private class EncryptedException : Exception
        {
            private readonly Exception unencryptedException;

            public EncryptedException(Exception exception)
            {
                unencryptedException = exception;
            }

            public override string Message => unencryptedException.Message;

            public override string StackTrace
            {
                get
                {
                    if (unencryptedException.StackTrace != null)
                    {
                        var encryptionResult = ServiceUtil.Get<ISecurity>().AesEncrypt(
                            KeyStorage.App, "AliasAesExternal", unencryptedException.StackTrace.Utf8Encode());
                        return encryptionResult?.EncryptedBytes?.Base64Encode();
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// A value of -1 passed to TryTake means wait without a time limit, so the persistence
        /// thread sleeps until an entry arrives.
        /// </summary>
        private const int NoTimeout = -1;

        private readonly object uploadLock = new object();
        /// <summary>
        /// With PublicationOnly, threads racing on first access may each run the constructor. Only
        /// the first finished instance is stored, and every later access returns it.
        /// </summary>
        private static Lazy<ICloud> instance = new Lazy<ICloud>(() => new CloudUtil(), System.Threading.LazyThreadSafetyMode.PublicationOnly);
        private readonly Thread persistanceThread;
        /// <summary>
        /// Bucket name last written by the persistence thread. SendAndPurgeLogs skips the file with
        /// this name, so a file still being appended is not uploaded and deleted.
        /// </summary>
        private volatile string currentLogFileName;
        /// <summary>
        /// A source that exists and is not cancelled means an upload loop is running.
        /// StopUploadTask cancels it, and StartUploadThread then makes a new one.
        /// </summary>
        private volatile CancellationTokenSource uploadTaskCancellationTokenSource;
        private Thread uploadThread;
        /// <summary>
        /// Upper bound on entries written by one append, counting the entry that woke the thread.
        /// </summary>
        private const int MaxPersistanceQueuePooling = 100;
        private BlockingCollection<LogEntry> persistanceQueue = new BlockingCollection<LogEntry>(new ConcurrentQueue<LogEntry>());

        private const int MaxDegreeOfPersistanceParallelism = 4;


        public static ICloud SharedInstance
        {
            get
            {
                return instance.Value;
            }
        }

        /// <summary>
        /// Read from the repository on every access, so credentials and settings replaced by
        /// ConnectToAzure or a twin update take effect without restarting anything.
        /// </summary>
        private IAzureData AzureData
        {
            get
            {
                return Repository.Get<IAzureDAO>().AzureData;
            }
        }

        private IPhoneData PhoneData
        {
            get
            {
                return Repository.Get<IPhoneDAO>().CurrentPhoneData;
            }
        }

        /// <summary>
        /// May be null before any remote configuration arrives, so every caller supplies its own
        /// default.
        /// </summary>
        private Cytebex.Services.Platform.Data.AzureConfig AzureConfig
        {
            get
            {
                return Repository.Get<IRemotePlatformConfigDAO>()?.RemotePlatformConfigData?.AzureConfig;
            }
        }

        /// <summary>
        /// Sets the instrumentation key, then starts or stops the upload loop by
        /// InsightsUploadDelay (65 when unset). Zero or more starts it, and a negative value
        /// cancels it. StartUploadThread hands back the existing thread while its token is live,
        /// and the IsAlive check keeps a running thread from being started twice.
        /// </summary>
        public void InitializeInsights(IAzureData azureData)
        {
            azure.Insights.SetInstrumentationKey(azureData?.InstrumentationKey);
            if ((AzureConfig?.InsightsUploadDelay ?? 65) >= 0)
            {
                uploadThread = StartUploadThread();

                if (!uploadThread.IsAlive)
                {
                    uploadThread.Start();
                }
            }
            else
            {
                StopUploadTask();
            }
        }

        /// <summary>
        /// The queue is unbounded, so entries accumulate in memory until the persistence thread
        /// drains them.
        /// </summary>
        public void TrackLog(LogEntry logEntry)
        {
            persistanceQueue.Add(logEntry);
        }

        /// <summary>
        /// Returns true only when a batch send fully succeeded. A LogUploadBlankingPeriod above
        /// zero throttles uploads: with 30 minutes and a last success 10 minutes ago, the call logs
        /// and returns false. No throttling applies when the period is 0 or unset, or when no
        /// success is recorded yet. Offline, a missing AzureId or an exception also give false and
        /// leave the last-upload time unchanged.
        /// </summary>
        public bool UploadAndPurgeLogs()
        {
            IAzureDAO azureDao = Repository.Get<IAzureDAO>();
            int uploadBlankingPeriodMinutes =
                Repository.Get<IRemotePlatformConfigDAO>()
                    .RemotePlatformConfigData?.AzureConfig?.LogUploadBlankingPeriod ?? 0;

            if (uploadBlankingPeriodMinutes > 0)
            {
                DateTimeOffset lastUploadDateTime = azureDao.AzureData.LastSuccessfulLogUpload;
                if (lastUploadDateTime != default(DateTimeOffset))
                {
                    var difference = DateTimeOffset.UtcNow.Subtract(lastUploadDateTime);
                    if (difference.TotalMinutes < uploadBlankingPeriodMinutes)
                    {
                        Cytebex.Services.Platform.Logging.Log.Debug(LogEnum.Cloud_UploadSkippedDueToFrequency, null, nameof(UploadAndPurgeLogs), null, 0, lastUploadDateTime, uploadBlankingPeriodMinutes);
                        return false;
                    }
                }
            }

            Cytebex.Services.Platform.Logging.Log.Info(LogEnum.Cloud_UploadStarting);
            var success = false;

            if (ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().GetConnectivityStatus(false) != Cytebex.Services.Platform.Configuration.ConnectivityStatus.None)
            {
                try
                {
                    if (AzureData.AzureId == null)
                    {
                        return success;
                    }

                    success = SendAndPurgeLogs();
                }
                catch (Exception e)
                {
                    Cytebex.Services.Platform.Logging.Log.Error(LogEnum.InsightsLogUploadFailure, e);
                }
            }

            if (success)
            {
                // Only a successful upload moves the timestamp that the blanking check measures
                // from.
                azureDao.AzureData.LastSuccessfulLogUpload = DateTimeOffset.UtcNow;
                azureDao.Save();
            }

            return success;
        }

        /// <summary>
        /// Keeps the insights folder, subfolders included, under MaxLogStorageInMB (100 when unset;
        /// zero or less turns cleanup off). Files are sorted newest first and their sizes summed.
        /// The file that brings the total to the limit is deleted, and so is every older one,
        /// because the total keeps counting them. At 100 the limit is 102,400,000 bytes, so sizes
        /// of 60,000,000, 50,000,000 and 10,000,000 bytes keep the first file and delete the other
        /// two.
        /// </summary>
        public void CheckStorageSpaceAndCleanUpIfNeeded()
        {
            int maxLogStorageInMb = AzureConfig?.MaxLogStorageInMB ?? 100;
            if (maxLogStorageInMb > 0)
            {
                // Holding uploadLock keeps files from being deleted while SendAndPurgeLogs is
                // reading or rewriting them.
                lock (uploadLock)
                {
                    IFileSystem fileSystem = ServiceUtil.Get<IFileSystem>();
                    long maxLogStorage = maxLogStorageInMb * 1024000L;
                    IFile[] filesInCurrentLogFolder = fileSystem.LocalStorage.GetFolder(FileSystem.FOLDER_APP_INSIGHT).GetFiles("*", SearchOption.AllDirectories).ToArray();

                    Array.Sort(filesInCurrentLogFolder,
                    (IFile file1, IFile file2) => { return file2.FileInfo.LastWriteTime.CompareTo(file1.FileInfo.LastWriteTime); });

                    long fileTotalSize = 0;
                    for (int i = 0; i < filesInCurrentLogFolder.Length; i++)
                    {
                        fileTotalSize += filesInCurrentLogFolder[i].FileInfo.Length;
                        if (fileTotalSize >= maxLogStorage)
                        {
                            Cytebex.Services.Platform.Logging.Log.Info(LogEnum.Cloud_LogCleanUp, null, nameof(CheckStorageSpaceAndCleanUpIfNeeded), null, 0, filesInCurrentLogFolder[i].Name);
                            filesInCurrentLogFolder[i].Delete();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the message and stack trace as one plain string through Log.Error under
        /// AppTracking. A null exception is logged as n/a.
        /// </summary>
        public void TrackEncryptedException(Exception exception, bool unhandled)
        {
            string exceptionDescription = "n/a";
            if (exception != null)
            {
                exceptionDescription = exception.Message + " " + exception.StackTrace;
            }
            Cytebex.Services.Platform.Logging.Log.Error(LogEnum.AppTracking, null, nameof(TrackEncryptedException), null, 0, exceptionDescription);
        }

        /// <summary>
        /// Builds the same single-letter keys as a persisted log line, with t set to Navigation,
        /// and logs the JSON through Log.Info. A null AzureId is stored as a null value.
        /// </summary>
        public void TrackPageView(string pageName, string threadName, int threadId)
        {
            var dict = new Dictionary<string, string>();
            dict.Add("i", this.AzureData.AzureId);
            dict.Add("d", FormatTimestamp());
            dict.Add("t", "Navigation");
            dict.Add("m", pageName);
            dict.Add("v", this.PhoneData.AppVer);
            dict.Add("n", threadName);
            dict.Add("x", threadId.ToString());
            Cytebex.Services.Platform.Logging.Log.Info(LogEnum.Cloud_TrackPageView, null, nameof(TrackPageView), null, 0, JsonConvert.SerializeObject(dict));
        }

        /// <summary>
        /// Same as TrackPageView, except that t is PageCreation.
        /// </summary>
        public void TrackPageCreation(string pageName, string threadName, int threadId)
        {
            var dict = new Dictionary<string, string>();
            dict.Add("i", this.AzureData.AzureId);
            dict.Add("d", FormatTimestamp());
            dict.Add("t", "PageCreation");
            dict.Add("m", pageName);
            dict.Add("v", this.PhoneData.AppVer);
            dict.Add("n", threadName);
            dict.Add("x", threadId.ToString());
            Cytebex.Services.Platform.Logging.Log.Info(LogEnum.Cloud_TrackPageCreation, null, nameof(TrackPageCreation), null, 0, JsonConvert.SerializeObject(dict));
        }

        /// <summary>
        /// Adds its keys to the caller's dictionary, changing it in place. Add throws
        /// ArgumentException if the caller already supplied any of i, d, t, m, s, v, n or x, so
        /// those keys must be absent.
        /// </summary>
        public void TrackEvent(string name, string source, string threadName, int threadId, IDictionary<string, string> properties)
        {
            if (properties == null)
            {
                properties = new Dictionary<string, string>();
            }
            properties.Add("i", this.AzureData.AzureId);
            properties.Add("d", FormatTimestamp());
            properties.Add("t", "Button");
            properties.Add("m", name);
            properties.Add("s", source);
            properties.Add("v", this.PhoneData.AppVer);
            properties.Add("n", threadName);
            properties.Add("x", threadId.ToString());
            Cytebex.Services.Platform.Logging.Log.Info(LogEnum.Cloud_TrackEvent, null, nameof(TrackEvent), null, 0, JsonConvert.SerializeObject(properties));
        }

        /// <summary>
        /// The returned thread is not started here; the constructor starts it. It loops forever: it
        /// blocks for one entry, drains up to MaxPersistanceQueuePooling, and appends them to the
        /// current bucket file. An exception is logged with the bucket name and the loop continues,
        /// so that batch is not written.
        /// </summary>
        private Thread StartPersistanceThread()
        {
            return new Thread(() =>
            {
                IFileSystem fileSystem = ServiceUtil.Get<IFileSystem>();

                while (true)
                {
                    try
                    {
                        // Take() will block until an item is available
                        if (persistanceQueue.TryTake(out LogEntry logEntry, NoTimeout))
                        {
                                int fileDurationSec = AzureConfig?.InsightsFileDuration ?? 60;

                                // Calculates the timestamp floor to N seconds
                                long nowSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                // Floors the current Unix time to a multiple of
                                // InsightsFileDuration (60 seconds when unset). At 1,000,000,123 s
                                // the remainder is 43, so entries go to file 1000000080 until the
                                // next 60-second boundary.
                                string logFileName = (nowSeconds - (nowSeconds % fileDurationSec)).ToString(CultureInfo.InvariantCulture); // time in seconds

                                currentLogFileName = logFileName;
                                // Full path of the bucket file inside the insights folder, passed
                                // to AppendToFile.
                                string directory = Path.Combine(fileSystem.LocalStorage.FullPath, FileSystem.FOLDER_APP_INSIGHT, logFileName);
                                var logLines = new System.Collections.Generic.List<LogEntry> { logEntry };

                                // Count is read without blocking, so only entries already queued
                                // join this batch.
                                while (persistanceQueue.Count > 0 && logLines.Count < MaxPersistanceQueuePooling)
                                {
                                    logLines.Add(persistanceQueue.Take());
                                }

                                var sanitizedLogEntries = new ConcurrentQueue<string>();
                                foreach (LogEntry entry in logLines)
                                {
                                    sanitizedLogEntries.Enqueue(JsonConvert.SerializeObject(
                                        ConvertLogEntryToDictionary(entry)));
                                }

                                // Store in storage
                                fileSystem.AppendToFile(directory, sanitizedLogEntries);
                        }
                    }
                    catch (Exception e)
                    {
                        Cytebex.Services.Platform.Logging.Log.Error(LogEnum.PersistanceThreadAppendFailure, e, nameof(StartPersistanceThread), null, 0, currentLogFileName);
                    }
                }
            });
        }

        /// <summary>
        /// Builds the dictionary written as one JSON line. t holds the first letter of the level
        /// name, or the full name for Ignore. Arguments become an index-keyed object such as
        /// {"0":"a","1":5}, serialized with reference loops ignored, and are stored under p only
        /// when at least one exists. Unless the level is Ignore, they are also AES-encrypted with
        /// AliasAesExternal and Base64-encoded.
        /// </summary>
        private Dictionary<string, string> ConvertLogEntryToDictionary(LogEntry logEntry)
        {
            var logProperties = new Dictionary<string, string>();
            logProperties.Add("i", this.AzureData.AzureId); // AzureId
            logProperties.Add("d", FormatTimestamp(logEntry.Date)); // Date
            logProperties.Add("t", (logEntry.Level != LogLevel.Ignore) ? logEntry.Level.ToString()[0].ToString() : logEntry.Level.ToString()); // Type
            logProperties.Add("s", logEntry.Source); // Source
            logProperties.Add("m", logEntry.Message); // Message
            logProperties.Add("v", this.PhoneData.AppVer); // App Version
            logProperties.Add("x", logEntry.ManagedThreadId.ToString(CultureInfo.InvariantCulture)); // ManagedThreadId

            // Only log args if set
            if (logEntry.Args?.Length > 0)
            {
                string serializedArgs = JsonConvert.SerializeObject(logEntry.Args.Select((value, index) => new { value, index }).ToDictionary(wrapper => wrapper.index, wrapper => wrapper.value), new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

                if (logEntry.Level != LogLevel.Ignore)
                {
                    var encryptionResult = securityService.AesEncrypt(KeyStorage.App, "AliasAesExternal", StringExtensions.Utf8Encode(serializedArgs));
                    // If encryption returns no bytes, p is stored as null.
                    serializedArgs = encryptionResult.EncryptedBytes?.Base64Encode();
                }

                logProperties.Add("p", serializedArgs);
            }

            return logProperties;
        }

        /// <summary>
        /// Returns the current thread unchanged while a live token exists; otherwise it creates a
        /// new token and an unstarted thread. The loop uploads, then sleeps InsightsUploadDelay
        /// seconds (65 when unset). The delay is read again each round so twin changes apply, and
        /// with 0 the next upload starts at once. The token is read through the field only at the
        /// top of each round, so a cancellation is seen after the current upload and sleep finish.
        /// </summary>
        private Thread StartUploadThread()
        {
            Cytebex.Services.Platform.Logging.Log.Info(LogEnum.LogProcessingStart);
            if (uploadTaskCancellationTokenSource != null && !uploadTaskCancellationTokenSource.IsCancellationRequested)
            {
                return uploadThread;
            }
            else
            {
                Cytebex.Services.Platform.Logging.Log.Info(LogEnum.LogNewProcessingStart);
                uploadTaskCancellationTokenSource = new CancellationTokenSource();
                return new Thread(() =>
                {
                    while (!uploadTaskCancellationTokenSource.Token.IsCancellationRequested)
                    {
                        UploadAndPurgeLogs();
                        int uploadDelaySec = AzureConfig?.InsightsUploadDelay ?? 65;
                        if (uploadDelaySec > 0)
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(uploadDelaySec));
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Only requests cancellation. The running loop ends when it next checks the token.
        /// </summary>
        private void StopUploadTask()
        {
            Cytebex.Services.Platform.Logging.Log.Info(LogEnum.SendingLogsStop);
            uploadTaskCancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Deserializes a log line to a dictionary
        /// </summary>
        /// <param name="serializedLogEntry"></param>
        /// <returns>The deserialized line</returns>
        private IDictionary<string, string> DeserializeLogLine(string serializedLogEntry)
        {
            // Returns null for a line that is not valid JSON. TrackLogLines skips such a line, so
            // it is neither sent nor kept when its file is deleted.
            IDictionary<string, string> trackableLogEntry = null;
            try
            {
                trackableLogEntry = JsonConvert.DeserializeObject<IDictionary<string, string>>(serializedLogEntry);
            }
            catch (JsonException e)
            {
                Cytebex.Services.Platform.Logging.Log.Error(LogEnum.LogDeserializeFailure, null, nameof(DeserializeLogLine), null, 0, e.Message, serializedLogEntry);
            }

            return trackableLogEntry;
        }

        /// <summary>
        /// Updates log entry properties including updating the AzureId if null
        /// </summary>
        /// <param name="logProperties">Properties to update</param>
        private void UpdateProperties(IDictionary<string, string> logProperties)
        {
            // Lines persisted before registration carry no AzureId, so the current one is filled
            // in at upload time. Adding b throws if the key already exists, which never happens
            // for lines built by ConvertLogEntryToDictionary.
            logProperties.TryGetValue("i", out string azureId);
            if (azureId == null)
            {
                logProperties["i"] = AzureData.AzureId;
            }
            logProperties.Add("b", string.Empty); // Bypass Client Operation Results Filter
        }

        /// <summary>
        /// Returns the result of the last batch send, or false when nothing was sent. File names
        /// are Unix-second buckets, so the string sort puts them in time order while their digit
        /// counts are equal. Until the persistence thread has written once in this process,
        /// currentLogFileName is null and no file is sent. Empty or unreadable files are deleted
        /// instead of sent.
        /// </summary>
        private bool SendAndPurgeLogs()
        {
            bool success = false;
            lock (uploadLock)
            {
                IFileSystem fileSystem = ServiceUtil.Get<IFileSystem>();
                List<string> fileNames = fileSystem.LocalStorage.GetFolder(FileSystem.FOLDER_APP_INSIGHT).GetFiles("*", SearchOption.TopDirectoryOnly).Select(f => f.FullPath).ToList();
                fileNames.Sort();

                Cytebex.Services.Platform.Logging.Log.Info(LogEnum.Cloud_NumLogFiles, null, nameof(SendAndPurgeLogs), null, 0, fileNames.Count);

                var start = DateTimeOffset.UtcNow;
                var filesBeingSent = new List<string>();
                var trackedLogLines = new List<string>();
                var currentBatchSize = 0;
                foreach (var fileName in fileNames)
                {
                    // Don't send log file being written to
                    if (currentLogFileName != null && !fileName.EndsWith(currentLogFileName, StringComparison.InvariantCulture))
                    {
                        Cytebex.Services.Platform.Logging.Log.Debug(LogEnum.Cloud_ReadLinesFromFile, null, nameof(SendAndPurgeLogs), null, 0, Path.GetFileName(fileName));

                        var logLines = ReadAllLogLines(fileName);
                        if (logLines?.Length > 0)
                        {
                            var maxBatchSize = AzureConfig?.InsightsMaxBatchSize ?? 10000;
                            // A batch is flushed before adding a file that would push it past
                            // InsightsMaxBatchSize (10000 when unset), unless the batch is empty.
                            // With 8,000 lines held and a 3,000-line file next, the 8,000 are sent
                            // first and the file starts a new batch. A single file larger than the
                            // limit is still sent alone. A failed flush stops the loop, and the
                            // remaining files wait for the next upload.
                            if (trackedLogLines.Count > 0 && (trackedLogLines.Count + logLines.Length) > maxBatchSize)
                            {
                                Cytebex.Services.Platform.Logging.Log.Info(LogEnum.Cloud_NumLogLines, null, nameof(SendAndPurgeLogs), null, 0, currentBatchSize, trackedLogLines.Count);
                                success = SendTrackedLogLines(start, fileSystem, trackedLogLines, filesBeingSent);
                                start = DateTimeOffset.UtcNow;
                                filesBeingSent.Clear();
                                trackedLogLines.Clear();
                                currentBatchSize = 0;

                                // Should we keep processing the rest of the logs or not
                                if (!success)
                                {
                                    break;
                                }
                            }

                            // currentBatchSize counts every line read, including blank or
                            // unparseable ones that TrackLogLines drops, so it can exceed
                            // trackedLogLines.Count in the log message.
                            currentBatchSize += logLines.Length;

                            filesBeingSent.Add(fileName);
                            TrackLogLines(logLines, trackedLogLines);
                        }
                        else
                        {
                            fileSystem.DeleteFile(fileName);
                        }
                    }
                }
                // Send the last batch.
                if (trackedLogLines.Count > 0)
                {
                    Cytebex.Services.Platform.Logging.Log.Info(LogEnum.Cloud_NumLogLines, null, nameof(SendAndPurgeLogs), null, 0, currentBatchSize, trackedLogLines.Count);
                    success = SendTrackedLogLines(start, fileSystem, trackedLogLines, filesBeingSent);
                }
            }

            return success;
        }

        /// <summary>
        /// Returns null on an IOException, after trying to delete the file so an unreadable file
        /// does not block later uploads.
        /// </summary>
        private string[] ReadAllLogLines(string fileName)
        {
            string[] logLines = null;
            try
            {
                logLines = System.IO.File.ReadAllLines(fileName);
            }
            catch (IOException e)
            {
                Cytebex.Services.Platform.Logging.Log.Error(LogEnum.ReadAllLinesFailure, e, nameof(ReadAllLogLines), null, 0, fileName);
                try
                {
                    System.IO.File.Delete(fileName);
                }
                catch (Exception deleteException)
                {
                    Cytebex.Services.Platform.Logging.Log.Error(LogEnum.DeleteAfterFailure, deleteException, nameof(ReadAllLogLines), null, 0, fileName);
                }
            }

            return logLines;
        }

        /// <summary>
        /// Only lines that parse are added to trackedLogLines, in the same order as the TrackTrace
        /// calls, so the indexes SendTraces reports as failed point back to the right lines. The p
        /// value becomes the trace message and the remaining keys become its properties.
        /// </summary>
        private void TrackLogLines(string[] logLines, List<string> trackedLogLines)
        {
            foreach (string serializedLogEntry in logLines)
            {
                if (!string.IsNullOrWhiteSpace(serializedLogEntry))
                {
                    IDictionary<string, string> trackableLogEntry = DeserializeLogLine(serializedLogEntry);
                    if (trackableLogEntry != null)
                    {
                        UpdateProperties(trackableLogEntry);

                        // Successfully tracked, add to this upload instance so it can be removed at the end
                        trackedLogLines.Add(serializedLogEntry);

                        if (trackableLogEntry.TryGetValue("p", out string args))
                        {
                            trackableLogEntry.Remove("p");
                            // Track
                            azure.Insights.TrackTrace(args, LogLevel.Debug, trackableLogEntry);
                        }
                        else
                        {
                            azure.Insights.TrackTrace(null, LogLevel.Debug, trackableLogEntry);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SendTraces returns the indexes of failed traces. An empty list deletes every file in the
        /// batch. A non-empty list deletes them too and writes the failed lines back into the first
        /// file's path, so failed indexes 2 and 5 leave only those two lines to retry. A null list
        /// leaves the files untouched and returns false.
        /// </summary>
        private bool SendTrackedLogLines(DateTimeOffset start, IFileSystem fileSystem, List<string> trackedLogLines,
            List<string> filesBeingSent)
        {
            var failedLogIndexes = azure.Insights.SendTraces();
            var success = failedLogIndexes != null && failedLogIndexes.Count == 0;
            if (success)
            {
                filesBeingSent.ForEach(fileName => fileSystem.DeleteFile(fileName));
                Cytebex.Services.Platform.Logging.Log.Init(LogEnum.SendLogsSuccess, null, nameof(SendTrackedLogLines), null, 0, trackedLogLines.Count, filesBeingSent.Count, DateTimeOffset.UtcNow.Subtract(start).TotalMilliseconds);
            }
            else if (failedLogIndexes != null && failedLogIndexes.Count > 0)
            {
                // only the first file can be partially sent, as we force the
                // batchsize <= file lines
                var lastFileSent = filesBeingSent.First();

                Cytebex.Services.Platform.Logging.Log.Info(LogEnum.SendLogsFailure, null, nameof(SendTrackedLogLines), null, 0, lastFileSent);
                filesBeingSent.ForEach(name => fileSystem.DeleteFile(name));

                // Save all the records that didn't get delivered:
                var failedRecords = new List<string>();
                foreach (var failedLogIndex in failedLogIndexes)
                {
                    failedRecords.Add(trackedLogLines.ElementAt(failedLogIndex));
                }

                fileSystem.WriteToFile(lastFileSent, failedRecords);
            }
            else
            {
                Cytebex.Services.Platform.Logging.Log.Info(LogEnum.Cloud_Debug, null, nameof(SendTrackedLogLines), null, 0, trackedLogLines.Count, filesBeingSent.Count);
            }


            return success;
        }

        /// <summary>
        /// Formats with millisecond precision in the invariant culture. With no argument the
        /// current UTC time is used.
        /// </summary>
        private string FormatTimestamp(DateTimeOffset? time = null)
        {
            if (!time.HasValue)
            {
                time = DateTimeOffset.UtcNow;
            }

            if (!time.HasValue)
            {
                return null;
            }

            return time.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
