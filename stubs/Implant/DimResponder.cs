// Stands in for the implant's DIM responder: the application at the far end of the link that answers the
// app's workflow requests (get attribute, get object, set attribute, execute, abort) from the implant's
// attributes, which are read from attributes.json beside this file. The link layer hands it each whole
// request and sends back what Answer returns; it knows nothing of frames, keys or GATT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Implant
{
    /// <summary>
    /// The implant's DIM application. Entry point: <see cref="Answer"/> takes one whole request as the
    /// app's CommandExecutor writes it and returns the whole response; <see cref="StartSession"/> is
    /// called when a new secure session begins.
    /// Request: type, length (of the rest), sequence number, payload length, payload; an abort is
    /// type 0x65, length 2, sequence number, the sequence number to abort.
    /// Response: type (0x60 get, 0x61 set, 0x62 execute, 0x63 abort), length (of the rest), sequence
    /// number, status, data. A get answers each attribute as object id, attribute id, length, value.
    /// Lengths are one byte below 0x80, else 0x80 plus the count of the big-endian bytes that follow;
    /// object ids are one byte below 0x80, else two bytes with the top bit of the first set.
    /// Values set are kept while the program runs; attributes.json is not written.
    /// </summary>
    public class DimResponder
    {
        #region constants

        private const byte GetAttribute = 0x60, GetObject = 0x61, SetAttribute = 0x62, SetAttributeMask = 0x63, Execute = 0x64, Abort = 0x65;
        private const byte GetResponse = 0x60, SetResponse = 0x61, ExecuteResponse = 0x62, AbortResponse = 0x63;
        private const byte Completed = 0x00, Rejected = 0x02, Failed = 0x03, OutOfSequence = 0x06, Malformed = 0x07, NoCommandOngoing = 0x09;

        /// <summary>Failure reasons: an attribute the implant does not hold, a method it does not have.</summary>
        private const byte IllegalId = 0x01, IllegalMethod = 0x02;

        /// <summary>Where the app reads the clock (CommandExecutor, GetClockAttribute).</summary>
        private const int ClockObjectId = 2, ClockAttributeId = 1;

        /// <summary>The alert status the advertisement carries.</summary>
        private const int AlertsObjectId = 5, AlertStatusAttributeId = 1;

        #endregion

        #region fields

        /// <summary>Attribute values by object id, then attribute id, in the file's order.</summary>
        private readonly Dictionary<int, Dictionary<int, byte[]>> objects = new Dictionary<int, Dictionary<int, byte[]>>();

        /// <summary>Each method's attribute writes, by object id and method id.</summary>
        private readonly Dictionary<(int, int), List<(int, int, byte[])>> methods = new Dictionary<(int, int), List<(int, int, byte[])>>();

        private readonly object answerLock = new object();
        private long clockOffset;
        private byte? lastSequenceNumber;

        #endregion

        #region constructors

        /// <summary>
        /// Reads the implant's attributes and methods from attributes.json in the program's folder
        /// (the project copies it there).
        /// </summary>
        public DimResponder()
        {
            var file = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "attributes.json")));
            foreach (var entry in file["attributes"].AsArray())
            {
                Store((int)entry["objectId"], (int)entry["attributeId"], Convert.FromHexString((string)entry["value"]));
            }

            foreach (var entry in file["methods"].AsArray())
            {
                methods[((int)entry["objectId"], (int)entry["methodId"])] = entry["sets"].AsArray()
                    .Select(set => ((int)set["objectId"], (int)set["attributeId"], Convert.FromHexString((string)set["value"]))).ToList();
            }
        }

        #endregion

        #region public

        /// <summary>
        /// The alert status byte as the advertisement carries it (object 5, attribute 1); the implant
        /// sets it when it raises an alert, such as sounding the patient notifier (0x80).
        /// </summary>
        public byte AlertStatus
        {
            get { lock (answerLock) return objects[AlertsObjectId][AlertStatusAttributeId][0]; }
            set { lock (answerLock) Store(AlertsObjectId, AlertStatusAttributeId, new[] { value }); }
        }

        /// <summary>
        /// A new secure session: the app's next request may carry any sequence number.
        /// </summary>
        public void StartSession()
        {
            lock (answerLock) lastSequenceNumber = null;
        }

        /// <summary>
        /// Answers one whole DIM request with the whole response.
        /// </summary>
        public byte[] Answer(byte[] request)
        {
            lock (answerLock)
            {
                byte type = request.Length > 0 ? request[0] : (byte)0;
                byte responseType = type == SetAttribute || type == SetAttributeMask ? SetResponse
                    : type == Execute ? ExecuteResponse : type == Abort ? AbortResponse : GetResponse;
                int at = 1;
                byte sequenceNumber = 0;
                try
                {
                    int length = ReadLength(request, ref at);
                    if (length < 1 || at + length != request.Length) return Response(responseType, 0, Malformed);
                    sequenceNumber = request[at++];

                    // Each request, aborts too, takes the next sequence number (0x7F wraps to 0x00);
                    // a request out of turn is told the one expected.
                    byte? lastAnswered = lastSequenceNumber;
                    if (lastAnswered != null && sequenceNumber != (lastAnswered + 1) % 0x80)
                    {
                        return Response(responseType, (byte)((lastAnswered + 1) % 0x80), OutOfSequence);
                    }

                    lastSequenceNumber = sequenceNumber;
                    int payloadLength = type == Abort ? request.Length - at : ReadLength(request, ref at);
                    if (at + payloadLength != request.Length) return Response(responseType, sequenceNumber, Malformed);
                    byte[] payload = request.Skip(at).ToArray();
                    switch (type)
                    {
                        case GetAttribute:
                        case GetObject:
                            return Get(sequenceNumber, payload, type == GetObject);
                        case SetAttribute:
                            return Set(sequenceNumber, payload);
                        case Execute:
                            return Run(sequenceNumber, payload);
                        case Abort:
                            // Every request is answered at once, so only the last one can be
                            // aborted; its effect stays.
                            return Response(AbortResponse, sequenceNumber, payload.Length == 1 && payload[0] == lastAnswered ? Completed : NoCommandOngoing);
                        case SetAttributeMask:
                            return Response(SetResponse, sequenceNumber, Rejected);
                        default:
                            return Response(GetResponse, sequenceNumber, Malformed);
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    return Response(responseType, sequenceNumber, Malformed);
                }
            }
        }

        #endregion

        #region requests

        /// <summary>
        /// Get attribute: object id and attribute id, repeated. Get object: object ids, each answered
        /// with all its attributes. One unknown attribute or object fails the request.
        /// </summary>
        private byte[] Get(byte sequenceNumber, byte[] payload, bool wholeObjects)
        {
            var data = new List<byte>();
            for (int at = 0; at < payload.Length;)
            {
                int objectId = ReadObjectId(payload, ref at);
                if (!objects.TryGetValue(objectId, out var attributes)) return Response(GetResponse, sequenceNumber, Failed, IllegalId);
                var attributeIds = wholeObjects ? attributes.Keys.ToList() : new List<int> { payload[at++] };
                foreach (int attributeId in attributeIds)
                {
                    if (!attributes.ContainsKey(attributeId)) return Response(GetResponse, sequenceNumber, Failed, IllegalId);
                    byte[] value = Value(objectId, attributeId);
                    data.AddRange(ObjectId(objectId));
                    data.Add((byte)attributeId);
                    data.AddRange(Length(value.Length));
                    data.AddRange(value);
                }
            }

            return Response(GetResponse, sequenceNumber, Completed, data.ToArray());
        }

        /// <summary>
        /// Set attribute: object id, attribute id, length, value, repeated. Nothing is set unless every
        /// attribute named is held.
        /// </summary>
        private byte[] Set(byte sequenceNumber, byte[] payload)
        {
            var sets = new List<(int, int, byte[])>();
            for (int at = 0; at < payload.Length;)
            {
                int objectId = ReadObjectId(payload, ref at);
                int attributeId = payload[at++];
                int length = ReadLength(payload, ref at);
                if (at + length > payload.Length) throw new IndexOutOfRangeException();
                if (!objects.TryGetValue(objectId, out var attributes) || !attributes.ContainsKey(attributeId))
                {
                    return Response(SetResponse, sequenceNumber, Failed, IllegalId);
                }

                sets.Add((objectId, attributeId, payload.Skip(at).Take(length).ToArray()));
                at += length;
            }

            sets.ForEach(set => Store(set.Item1, set.Item2, set.Item3));
            return Response(SetResponse, sequenceNumber, Completed);
        }

        /// <summary>
        /// Execute: object id and method id (arguments, if any, follow); the method makes the writes
        /// the file gives it.
        /// </summary>
        private byte[] Run(byte sequenceNumber, byte[] payload)
        {
            int at = 0;
            int objectId = ReadObjectId(payload, ref at);
            if (!methods.TryGetValue((objectId, payload[at]), out var sets)) return Response(ExecuteResponse, sequenceNumber, Failed, IllegalMethod);

            sets.ForEach(set => Store(set.Item1, set.Item2, set.Item3));
            return Response(ExecuteResponse, sequenceNumber, Completed);
        }

        #endregion

        #region attributes

        /// <summary>
        /// An attribute's value; the clock reads as the time now, as wide as its value in the file.
        /// </summary>
        private byte[] Value(int objectId, int attributeId)
        {
            byte[] value = objects[objectId][attributeId];
            if (objectId != ClockObjectId || attributeId != ClockAttributeId) return value;

            long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + clockOffset;
            return Enumerable.Range(0, value.Length).Select(i => (byte)(seconds >> (8 * (value.Length - 1 - i)))).ToArray();
        }

        /// <summary>
        /// Keeps a value; setting the clock moves it by the difference to the time now.
        /// </summary>
        private void Store(int objectId, int attributeId, byte[] value)
        {
            if (!objects.TryGetValue(objectId, out var attributes)) objects[objectId] = attributes = new Dictionary<int, byte[]>();
            if (objectId == ClockObjectId && attributeId == ClockAttributeId && attributes.ContainsKey(attributeId))
            {
                clockOffset = value.Aggregate(0L, (number, b) => (number << 8) | b) - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return;
            }

            attributes[attributeId] = value;
        }

        #endregion

        #region encoding

        /// <summary>
        /// Type, length of the rest, sequence number, status, data.
        /// </summary>
        private static byte[] Response(byte type, byte sequenceNumber, byte status, params byte[] data)
        {
            byte[] rest = new[] { sequenceNumber, status }.Concat(data).ToArray();
            return new[] { type }.Concat(Length(rest.Length)).Concat(rest).ToArray();
        }

        private static int ReadLength(byte[] data, ref int at)
        {
            int first = data[at++];
            if (first < 0x80) return first;

            int length = 0;
            for (int i = 0; i < (first & 0x7F); i++) length = (length << 8) | data[at++];
            return length;
        }

        private static int ReadObjectId(byte[] data, ref int at)
        {
            int first = data[at++];
            return first < 0x80 ? first : ((first & 0x7F) << 8) | data[at++];
        }

        private static byte[] Length(int length)
        {
            if (length < 0x80) return new[] { (byte)length };

            var bytes = new List<byte>();
            for (int value = length; value > 0; value >>= 8) bytes.Insert(0, (byte)value);
            bytes.Insert(0, (byte)(0x80 | bytes.Count));
            return bytes.ToArray();
        }

        private static byte[] ObjectId(int objectId) =>
            objectId < 0x80 ? new[] { (byte)objectId } : new[] { (byte)(0x80 | (objectId >> 8)), (byte)objectId };

        #endregion
    }
}
