/*
 * Queues session records and uploads them through the IoT Hub. EnqueueSessionRecord encrypts the
 * record once with a one-time AES key, splits the ciphertext into signed chunk messages, writes
 * each encrypted to the session records folder and inserts an entry that is not yet ready.
 * UploadSessionRecord marks the entry ready and sends every chunk directly, and
 * RetryPendingSessionRecordUploads repeats that for each pending entry. An entry and its files
 * stay until a cloud receipt reaches ReceiptReceived or the record is dequeued. sessionRecordLock
 * serializes the operations on entries.
 */
using Cytebex.Services.Platform.File;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Security;
using System;
using System.IO;
using System.Collections.Generic;
using Cytebex.Services.Platform.Logging;
using PatientApp.Cloud.IoTHubMessages;
using Cytebex.Services.Platform.Data;
using PatientApp.Data;
using Newtonsoft.Json;
using Cytebex.Services.Platform.Configuration;
using PatientApp.Cloud.SessionRecord;
using System.Linq;

namespace PatientApp.Cloud
{
    public partial class CloudUtil
    {
        private const int EncryptionResultKeyIndex = 0;
        private const int EncryptionResultHashIndex = 1;

        /// <summary>
        /// Raised after all chunks of a record are sent, and again when a cloud receipt arrives for
        /// an entry that still exists.
        /// </summary>
        public event EventHandler<SessionRecordUploadedEventArgs> SessionRecordUploaded;

        public int PendingSessionRecordCount
        {
            get { return Repository.Get<ISessionRecordDAO>().GetAllPendingSessionRecordEntries().Count(); }
        }

        /// <summary>
        /// Returns the record id, or null when storing the chunks failed.
        /// </summary>
        public string EnqueueSessionRecord(int workflowId, string name, string recordId, string uploadPayloadLabel, byte[] sessionRecordContent, DateTimeOffset timestamp)
        {
            List<IoTHubMessage> messages = CreateAppLifeEvents(workflowId, name, recordId, uploadPayloadLabel, sessionRecordContent);
            SessionRecordEntry entry = SaveToLocalStorage(workflowId, recordId, timestamp, null, messages, false);
            Log.Info(LogEnum.Cloud_EnqueueSessionRecord, null, nameof(EnqueueSessionRecord), null, 0, entry);

            return entry?.RecordId;
        }

        /// <summary>
        /// Deletes the entry and its files whether or not they were ever sent.
        /// </summary>
        public void DequeueSessionRecord(string recordId)
        {
            Log.Info(LogEnum.Cloud_DequeueSessionRecord, null, nameof(DequeueSessionRecord), null, 0, recordId);

            lock (sessionRecordLock)
            {
                if (DeleteSessionRecordEntry(recordId))
                {
                    Log.Verify(LogEnum.Cloud_SessionRecordDequeued, null, nameof(DequeueSessionRecord), null, 0, recordId);
                }
                else
                {
                    Log.Verify(LogEnum.Cloud_SessionRecordDequeueFailed, null, nameof(DequeueSessionRecord), null, 0, recordId);
                }
            }
        }

        /// <summary>
        /// Unknown ids return false. The entry is marked ready and saved before the send, so a
        /// failed send leaves it for RetryPendingSessionRecordUploads.
        /// </summary>
        public bool UploadSessionRecord(string recordId)
        {
            ISessionRecordDAO sessionRecordDao = Repository.Get<ISessionRecordDAO>();
            var retVal = false;

            lock (sessionRecordLock)
            {
                SessionRecordEntry sessionRecordEntry = sessionRecordDao.GetSessionRecordEntry(recordId);
                if (sessionRecordEntry != null)
                {
                    SetReadyToSend(recordId);
                    retVal = UploadSessionRecord(sessionRecordEntry);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns true only if every pending entry was sent, and true when none are pending. A
        /// failure stops the run only when more entries remain and the phone is offline. With five
        /// pending and the second failing while offline, the last three are left for another run.
        /// </summary>
        public bool RetryPendingSessionRecordUploads()
        {
            Log.Debug(LogEnum.Cloud_RetryPendingSessionRecordUploads);

            var retVal = true;

            ISessionRecordDAO sessionRecordDao = Repository.Get<ISessionRecordDAO>();
            lock (sessionRecordLock)
            {
                IEnumerable<SessionRecordEntry> sessionRecordEntries = sessionRecordDao.GetAllPendingSessionRecordEntries();
                var count = sessionRecordEntries.Count();

                if (count > 0)
                {
                    Log.Info(LogEnum.Cloud_RetryPendingSessionRecordUploadsCount, null, nameof(RetryPendingSessionRecordUploads), null, 0, count);
                }
                else
                {
                    Log.Debug(LogEnum.Cloud_RetryPendingSessionRecordUploadsCount, null, nameof(RetryPendingSessionRecordUploads), null, 0, count);
                }

                int successCount = 0;
                for (int i = 0; i < count; i++)
                {
                    if (!UploadSessionRecord(sessionRecordEntries.ElementAt(i)))
                    {
                        retVal = false;
                        if ((i + 1 < count) && (
                            ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().GetConnectivityStatus(false) == ConnectivityStatus.None))
                        {
                            Log.Info(LogEnum.Cloud_RetryPendingSessionRecordUploadConnectivityDrop);
                            break;
                        }
                    }
                    else
                    {
                        successCount++;
                    }
                }

                if (count > 0)
                {
                    Log.Info(LogEnum.Cloud_RetryPendingSessionRecordUploadsComplete, null, nameof(RetryPendingSessionRecordUploads), null, 0, successCount, count);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Counts every stored entry, whether sent or not and ready or not.
        /// </summary>
        public int GetQueueDepthCount()
        {
            int count = Repository.Get<ISessionRecordDAO>().GetAllSessionRecordEntries().Count();
            Log.Info(LogEnum.Cloud_TotalSessionRecordQueueDepthCount, null, nameof(GetQueueDepthCount), null, 0, count);
            return count;
        }

        /// <summary>
        /// Deletes the entry and its files when the receipt matches one; an unknown id changes
        /// nothing. The acknowledgement itself is queued by ProcessIoTUpdate.
        /// </summary>
        public void ReceiptReceived(string recordId)
        {
            Log.Info(LogEnum.Cloud_ReceiveSessionRecordReceipt, null, nameof(ReceiptReceived), null, 0, recordId);

            lock (sessionRecordLock)
            {
                DeleteSessionRecordEntry(recordId);

            }

            Log.Info(LogEnum.Cloud_SendSessionRecordReceiptAck, null, nameof(ReceiptReceived), null, 0, recordId);
        }

        /// <summary>
        /// Deletes each entry's files before clearing the entries, then saves.
        /// </summary>
        public void DeleteAllSessionRecords()
        {
            Log.Info(LogEnum.Cloud_AllSessionRecordsDeleting);
            ISessionRecordDAO sessionRecordDao = Repository.Get<ISessionRecordDAO>();
            IFileSystem fileSystem = ServiceUtil.Get<IFileSystem>();
            lock (sessionRecordLock)
            {

                foreach (SessionRecordEntry entry in sessionRecordDao.GetAllSessionRecordEntries())
                {
                    foreach (string fileName in entry.FileNames)
                    {
                        string fullPath = Path.Combine(fileSystem.LocalStorage.FullPath, fileName);
                        fileSystem.DeleteFile(fullPath);
                    }
                }

                sessionRecordDao.DeleteAll();
                sessionRecordDao.Save();
            }

            Log.Info(LogEnum.Cloud_AllSessionRecordsDeleted);
        }

        private void SetReadyToSend(string recordId)
        {
            ISessionRecordDAO sessionRecordDao = Repository.Get<ISessionRecordDAO>();
            SessionRecordEntry entry = sessionRecordDao.GetSessionRecordEntry(recordId);

            // If the sessionrecord/entry exists, mark it as ready to be sent.
            if (entry != null)
            {
                entry.ReadyToSend = true;
                sessionRecordDao.Save();
            }
        }

        /// <summary>
        /// Offline or not-ready entries return false. Every chunk file is loaded first. If any
        /// fails to load, or there are none, nothing is sent and the failure is logged only at
        /// debug level. A sent record is kept until its receipt arrives. The save after sending
        /// stores the LastSentTimestamp set by SendMessages.
        /// </summary>
        private bool UploadSessionRecord(SessionRecordEntry sessionRecordEntry)
        {
            bool success = false;
            var shouldKeepTrying = true;

            if (ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().GetConnectivityStatus(false) == ConnectivityStatus.None)
            {
                Log.Info(LogEnum.Cloud_SessionRecordUploadCancelled);
            }
            else if (sessionRecordEntry.ReadyToSend)
            {
                Log.Info(LogEnum.Cloud_UploadSessionRecord, null, nameof(UploadSessionRecord), null, 0, sessionRecordEntry);

                var serializedIoTHubMessages = new List<string>();
                foreach (string fileName in sessionRecordEntry.FileNames)
                {
                    string serializedMessage = LoadFromLocalStorage(fileName);
                    if (serializedMessage != null)
                    {
                        serializedIoTHubMessages.Add(serializedMessage);
                    }
                    else
                    {
                        serializedIoTHubMessages = null;
                        break;
                    }
                }

                if (serializedIoTHubMessages != null && serializedIoTHubMessages.Count > 0)
                {
                    success = SendMessages(sessionRecordEntry, serializedIoTHubMessages);
                    Repository.Get<ISessionRecordDAO>().Save();
                }
                else
                {
                    shouldKeepTrying = false;
                }
            }
            else
            {
                Log.Error(LogEnum.Cloud_SesionRecordNotReady, null, nameof(UploadSessionRecord), null, 0, sessionRecordEntry.RecordId);
            }

            if (success)
            {
                Log.Verify(LogEnum.Cloud_UploadSuccessful);
                Log.Verify(LogEnum.Cloud_HandledGUIDFormat, null, nameof(UploadSessionRecord), null, 0, sessionRecordEntry.RecordId);
            }
            else if (shouldKeepTrying)
            {
                Log.Verify(LogEnum.Cloud_UploadFailedRetrying);
            }
            else
            {
                Log.Debug(LogEnum.Cloud_UploadFailedRetrying);
            }

            return success;
        }

        /// <summary>
        /// Returns one message per chunk, in section order.
        /// </summary>
        private List<IoTHubMessage> CreateAppLifeEvents(int workflowId, string name, string recordId, string uploadPayloadLabel, byte[] sessionRecordContent)
        {
            Log.Info(LogEnum.Cloud_BreakIntoALEs);
         
            ISecurity securityService = ServiceUtil.Get<ISecurity>();

            EcEncryptionResult transmissionMetadataEncryptionResult = null;
            // KeyStorage.None with no alias yields a one-time key. The whole record is encrypted
            // once, and the chunks split the ciphertext.
            var oneTimeEncryptionResult = securityService.AesEncrypt(KeyStorage.None, null, sessionRecordContent) as OneTimeEncryptionResult;
            byte[] aesKey = oneTimeEncryptionResult.Key;
            sessionRecordContent = oneTimeEncryptionResult.EncryptedBytes;
            // SHA-256 of the ciphertext. Key and hash are EC-encrypted together, so EncryptedData
            // index 0 carries the key and index 1 the hash in every message.
            byte[] payloadHash = securityService.ComputeSHA256Hash(sessionRecordContent);
            // EcEncrypt AesKey and PayloadHash
            transmissionMetadataEncryptionResult = securityService.EcEncrypt("AliasAppEcKeyPair", "AliasMerlinDotNetAuthPublicKey", new[] { aesKey, payloadHash });

            int fileChunkSize = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.SessionRecordMessageLength ?? 125;
            // SessionRecordMessageLength counts thousands of bytes, 125 when unset. A 300,000-byte
            // ciphertext yields chunks of 125,000, 125,000 and 50,000 bytes as sections 0, 1 and
            // 2. Empty content yields no messages.
            byte[] fileChunk = new byte[fileChunkSize * 1000];

            int section = -1;
            int readByteCount = 0;
            int totalByteCount = 0;

            string azureId = Repository.Get<IAzureDAO>().AzureData.AzureId;
            int userRecordId = GetUserRecordId();

            var ales = new List<IoTHubMessage>();

            using (MemoryStream stream = new MemoryStream(sessionRecordContent))
            {
                while ((readByteCount = stream.Read(fileChunk, 0, fileChunk.Length)) > 0)
                {
                    totalByteCount += readByteCount;
                    var tempFileChunk = new byte[readByteCount];
                    Array.Copy(fileChunk, tempFileChunk, readByteCount);
                    section++;
                    // get the identity certificate and add it to this message.
                    string credential = ServiceUtil.Get<ISecurity>().RetrieveCertificate("AliasPatientAppIdentityRecord");


                    // Chunks carry the record id prefixed with partial_. LastSection is set when
                    // the bytes read so far equal the ciphertext length, which for an exact
                    // multiple is the last full chunk.
                    SessionRecordPayload sessionRecordPayload = new SessionRecordPayload
                    {
                        AzureId = azureId,
                        UserRecordId = userRecordId,
                        FileName = name,
                        LastSection = (totalByteCount == sessionRecordContent.Length),
                        Payload = tempFileChunk.Base64Encode(),
                        PayloadLabel = uploadPayloadLabel,
                        RecordId = "partial_" + recordId,
                        WorlkflowId = workflowId,
                        Section = section,
                        TransmissionKey = transmissionMetadataEncryptionResult?.EncryptedData[0].Base64Encode(), // transmission key
                        RandomSeed = transmissionMetadataEncryptionResult?.RandomSeed.Base64Encode(), // random seed
                        PayloadHashValue = transmissionMetadataEncryptionResult?.EncryptedData[1].Base64Encode(), // pay load hash
                        PatientAppIdentityRecord = credential // third party identity certificate
                    };

                    SessionRecordPayload finalSessionRecordPayload = null;
                    SessionRecordAvailable partialIoTHubMessageContent = null;

                    IoTHubMessage iotHubLog;
                    // The last chunk carries three signatures. Signature covers a payload holding
                    // the whole ciphertext under the real record id and section -1.
                    // PartialSignature covers this chunk's own encoded content.
                    // SRwithoutpayloadsignature covers an availability message with no payload.
                    // Its EncodedContent is still the chunk's content.
                    if (sessionRecordPayload.LastSection)
                    {
                        partialIoTHubMessageContent = new SessionRecordAvailable
                        {
                            AzureId = azureId,
                            UserRecordId = userRecordId,
                            FileName = name,
                            LastSection = false,
                            PayloadLabel = uploadPayloadLabel,
                            RecordId = recordId,
                            WorlkflowId = workflowId,
                            Section = -1,
                            TransmissionKey = transmissionMetadataEncryptionResult?.EncryptedData[0].Base64Encode(), // transmission key
                            RandomSeed = transmissionMetadataEncryptionResult?.RandomSeed.Base64Encode(), // random seed
                            PayloadHashValue = transmissionMetadataEncryptionResult?.EncryptedData[1].Base64Encode(), // pay load hash
                            PatientAppIdentityRecord = credential
                        };

                        finalSessionRecordPayload = new SessionRecordPayload
                        {
                            AzureId = azureId,
                            UserRecordId = userRecordId,
                            Payload = sessionRecordContent.Base64Encode(),
                            FileName = name,
                            LastSection = false,
                            PayloadLabel = uploadPayloadLabel,
                            RecordId = recordId,
                            WorlkflowId = workflowId,
                            Section = -1,
                            TransmissionKey = transmissionMetadataEncryptionResult?.EncryptedData[0].Base64Encode(), // transmission key
                            RandomSeed = transmissionMetadataEncryptionResult?.RandomSeed.Base64Encode(), // random seed
                            PayloadHashValue = transmissionMetadataEncryptionResult?.EncryptedData[1].Base64Encode(), // pay load hash
                            PatientAppIdentityRecord = credential
                        };

                        // Both extra messages take AppTime from the chunk, so all three signed
                        // forms carry the same value.
                        finalSessionRecordPayload.AppTime = sessionRecordPayload.AppTime;
                        partialIoTHubMessageContent.AppTime = sessionRecordPayload.AppTime;

                        string encodedMessageContent = JsonConvert.SerializeObject(finalSessionRecordPayload).Utf8Encode().Base64Encode();
                        string partialSignatureWithoutpayload = securityService.Sign("AliasAppEcKeyPair", encodedMessageContent.Utf8Encode()).Base64Encode();

                        string encodedMessageContent1 = JsonConvert.SerializeObject(sessionRecordPayload).Utf8Encode().Base64Encode();
                        string partialSignature = securityService.Sign("AliasAppEcKeyPair", encodedMessageContent1.Utf8Encode()).Base64Encode();
                        string encodedIoTHubMessage = JsonConvert.SerializeObject(partialIoTHubMessageContent).Utf8Encode().Base64Encode();
                        string sRwithoutpayloadsignature = securityService.Sign("AliasAppEcKeyPair", encodedIoTHubMessage.Utf8Encode()).Base64Encode();

                        iotHubLog = new IoTHubMsgWithPartialSignature
                        {
                            Content = sessionRecordPayload,
                            EncodedContent = encodedMessageContent1,
                            Signature = partialSignatureWithoutpayload,
                            PartialSignature = partialSignature,
                            SRwithoutpayloadsignature = sRwithoutpayloadsignature
                        };
                    }
                    else
                    {
                        // Other chunks are signed over their own encoded content.
                        string encodedContent = JsonConvert.SerializeObject(sessionRecordPayload).Utf8Encode().Base64Encode();

                        iotHubLog = new IoTHubMessage()
                        {
                            Content = sessionRecordPayload,
                            EncodedContent = JsonConvert.SerializeObject(sessionRecordPayload).Utf8Encode().Base64Encode(),
                            Signature = securityService.Sign("AliasAppEcKeyPair", encodedContent.Utf8Encode()).Base64Encode()
                        };

                        
                    }

                    Log.Verify(LogEnum.Cloud_IotHubUploadAttempt, null, nameof(CreateAppLifeEvents), null, 0, iotHubLog.ToString());
                    // Content is cleared, so only the encoded content and signatures are
                    // serialized and stored.
                    iotHubLog.Content = null;

                    string serializedIoTHubMessage = JsonConvert.SerializeObject(iotHubLog);
                    // Sizes are whole kilobytes from integer division, so 2,047 bytes counts as 1.
                    float payloadKBytes = 0;
                    float serizalizedIoTHubMessageKBytes = 0;
                    float encodedContentKBytes = 0;
                    if (sessionRecordPayload.Payload != null)
                        payloadKBytes = sessionRecordPayload.Payload.Utf8Encode().Length/1024;
                    serizalizedIoTHubMessageKBytes = serializedIoTHubMessage.Utf8Encode().Length/1024;
                    encodedContentKBytes = iotHubLog.EncodedContent.Utf8Encode().Length/1024;

                    Log.Info(LogEnum.Cloud_AppLifeEventCreationStatistics, null, nameof(CreateAppLifeEvents), null, 0, payloadKBytes, encodedContentKBytes, serizalizedIoTHubMessageKBytes, sessionRecordContent.Length,
                        finalSessionRecordPayload?.ToString().Length ?? 0, partialIoTHubMessageContent?.ToString().Length ?? 0, fileChunkSize);
                    ales.Add(iotHubLog);
                }
            }

            Log.Info(LogEnum.Cloud_AppLifeEvents, null, nameof(CreateAppLifeEvents), null, 0, ales.Count);
            return ales;
        }

        /// <summary>
        /// Writes each message encrypted under the name recordId_index, such as r1_0 and r1_1, and
        /// records each path relative to local storage. Returns null when a write yields no path or
        /// a JSON or IO exception occurs. Files written before that point stay on disk without an
        /// entry. On success the entry is inserted and saved synchronously.
        /// </summary>
        private SessionRecordEntry SaveToLocalStorage(int workflowId, string recordId, DateTimeOffset timestamp, DateTimeOffset? LastSentTimestamp, List<IoTHubMessage> messages, bool readyToSend)
        {
            IFileSystem fileSystem = ServiceUtil.Get<IFileSystem>();
            List<string> fileNames = new List<string>();
            int index = 0;

            SessionRecordEntry sessionRecordEntry = null;

            try
            {
                foreach (IoTHubMessage message in messages)
                {
                    string serializedMessage = JsonConvert.SerializeObject(message);


                    EncryptionResult encryptionResult =
                        ServiceUtil.Get<ISecurity>().AesEncrypt(KeyStorage.Platform, "AliasAesInternal",
                                                                         serializedMessage.Utf8Encode());

                    string filePath = fileSystem.WriteSR(FileSystem.FOLDER_SESSION_RECORDS,
                                                         string.Format("{0}_{1}", recordId, index),
                                                         encryptionResult?.EncryptedBytes);

                    if (string.IsNullOrEmpty(filePath))
                    {
                        Log.Info(LogEnum.Cloud_SessionRecordPersistFailure);
                        return null;
                    }

                    // Relative file path within container (NOT absolute).
                    string localStorageFullPath = fileSystem.LocalStorage.FullPath;
                    string containerPath = filePath;
                    if (containerPath.Contains(localStorageFullPath)) // should never be untrue
                    {
                        // Cuts off the storage root and the separator after it. With root /data
                        // and file /data/x/r1_0, the stored name is x/r1_0.
                        int lbIndex = filePath.IndexOf(localStorageFullPath, StringComparison.InvariantCulture) + localStorageFullPath.Length + 1;
                        containerPath = filePath.Substring(lbIndex);
                    }

                    fileNames.Add(containerPath);

                    Log.Info(LogEnum.Cloud_SessionRecordSaved, null, nameof(SaveToLocalStorage), null, 0, filePath);

                    index++;
                }

                sessionRecordEntry = new SessionRecordEntry()
                {
                    WorkflowId = workflowId,
                    RecordId = recordId,
                    FileNames = fileNames,
                    Timestamp = timestamp,
                    LastSentTimestamp = null,
                    ReadyToSend = readyToSend
                };

                ISessionRecordDAO sessionRecordDao = Repository.Get<ISessionRecordDAO>();
                sessionRecordDao.Insert(sessionRecordEntry);
                sessionRecordDao.Save();

                Log.Info(LogEnum.Cloud_PersistSessionRecordSuccess);
            }
            catch (Exception e) when (e is JsonException || e is IOException)
            {
                Log.Error(LogEnum.Cloud_SessionRecordPersistFailure, e);
            }

            return sessionRecordEntry;
        }

        /// <summary>
        /// Joins the relative name to the storage root, then reads and decrypts the file. An IO
        /// error or a failed decryption gives null, which makes UploadSessionRecord give up on the
        /// record.
        /// </summary>
        private string LoadFromLocalStorage(string fileName)
        {
            string message = null;

            // fileName is just a relative path
            string filePath = Path.Combine(ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath, fileName);
            try
            {
                byte[] fileMessage = System.IO.File.ReadAllBytes(filePath);
                message = ServiceUtil.Get<ISecurity>().AesDecrypt(KeyStorage.Platform, "AliasAesInternal", fileMessage)?.Utf8Decode();

                Log.Debug(LogEnum.Cloud_SessionRecordLoaded);
            }
            catch (IOException e)
            {
                Log.Error(LogEnum.Cloud_SessionRecordLoadFailure, e);
            }

            return message;
        }

        /// <summary>
        /// Sends chunks in order and stops at the first failure. A later retry loads and sends
        /// every chunk again, including ones already delivered. On success it sets
        /// LastSentTimestamp in memory, for the caller to save, and raises SessionRecordUploaded.
        /// </summary>
        private bool SendMessages(SessionRecordEntry sessionRecordEntry, List<string> serializedIoTHubMessages)
        {
            Log.Info(LogEnum.Cloud_SessionRecordSend, null, nameof(SendMessages), null, 0, serializedIoTHubMessages.Count);

            // Note don't need to have sessionRecordLock here since it is blocked upstream
            bool success = false;

            foreach (var serializedIoTHubMessage in serializedIoTHubMessages)
            {
                success = SendIoTHubMessageDirectly(serializedIoTHubMessage);

                if (success)
                {
                    Log.Info(LogEnum.Cloud_SessionRecordSendSuccess);
                }
                else
                {
                    Log.Info(LogEnum.Cloud_SessionRecordSendFailed);
                    break;
                }
            }

            if (success)
            {
                sessionRecordEntry.LastSentTimestamp = DateTimeOffset.UtcNow;
                
                Log.Info(LogEnum.Cloud_SessionRecordSaveLastSentDate, null, nameof(SendMessages), null, 0, sessionRecordEntry.RecordId);
                SessionRecordUploaded.SafeInvoke(this, new SessionRecordUploadedEventArgs(sessionRecordEntry.RecordId, sessionRecordEntry.Timestamp));
            }
            return success;
        }

        /// <summary>
        /// Deletes the files named in the entry, then the entry, and saves. Returns false for an
        /// unknown id. Callers hold sessionRecordLock.
        /// </summary>
        private bool DeleteSessionRecordEntry(string recordId)
        {
            IFileSystem fileSystem = ServiceUtil.Get<IFileSystem>();
            ISessionRecordDAO sessionRecordDao = Repository.Get<ISessionRecordDAO>();

            bool retVal = false;

            SessionRecordEntry sessionRecordEntry = sessionRecordDao.GetSessionRecordEntry(recordId);
            if (sessionRecordEntry != null)
            {
                foreach (string fileName in sessionRecordEntry.FileNames)
                {
                    fileSystem.DeleteFile(Path.Combine(fileSystem.LocalStorage.FullPath, fileName));
                }

                sessionRecordDao.DeleteSessionRecordEntry(recordId);
                sessionRecordDao.Save();
                retVal = true;
            }

            return retVal;
        }
    }
}
