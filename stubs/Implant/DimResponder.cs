// Stands in for the implant's DIM application: it answers the app's requests (get attribute, get
// object, set attribute, execute, abort) from attributes.json beside this file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Implant
{
    /// <summary>
    /// Takes telemetry frames, puts a request together from them and sends back the response.
    /// Request: type, length, sequence number, payload length, payload. Response: type, length,
    /// sequence number, status, data. Lengths are one byte below 0x80, else 0x80 plus the count of
    /// the big-endian bytes that follow; object ids one byte below 0x80, else two bytes with the top
    /// bit set.
    /// </summary>
    internal class DimResponder
    {
        private const byte ProtocolDim = 0x12, TypeDim = 2;
        private const byte GetAttribute = 0x60, GetObject = 0x61, SetAttribute = 0x62, SetAttributeMask = 0x63, Execute = 0x64, Abort = 0x65;
        private const byte Completed = 0x00, Failed = 0x03;
        private const int MaxFramePayload = 66;

        /// <summary>Attribute values by object id, then attribute id.</summary>
        private readonly Dictionary<int, SortedDictionary<int, byte[]>> objects = new Dictionary<int, SortedDictionary<int, byte[]>>();
        private readonly List<byte> request = new List<byte>();
        private readonly CrcCcitt crc = new CrcCcitt();

        internal DimResponder()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "attributes.json");
            foreach (var entry in JsonNode.Parse(File.ReadAllText(path)).AsArray())
            {
                Set((int)entry["objectId"], (int)entry["attributeId"], Convert.FromHexString((string)entry["value"]));
            }
        }

        /// <summary>
        /// One telemetry frame: type and data identifier, length, payload, CRC-16. Complete and End
        /// finish a request.
        /// </summary>
        internal void OnTelemetryFrame(byte[] frame, Action<byte, byte[], byte> send)
        {
            if (frame.Length < 4 || crc.Of(frame, frame.Length - 2) != (frame[^2] << 8 | frame[^1])) return;
            int identifier = frame[0] & 0x03;
            if (identifier == 0 || identifier == 1) request.Clear();
            request.AddRange(frame.Skip(2).Take(frame[1]));
            if (identifier == 0 || identifier == 3)
            {
                byte[] response = Answer(request.ToArray());
                request.Clear();
                for (int offset = 0; offset < response.Length; offset += MaxFramePayload)
                {
                    int size = Math.Min(MaxFramePayload, response.Length - offset);
                    int id = response.Length <= MaxFramePayload ? 0 : offset == 0 ? 1 : offset + size >= response.Length ? 3 : 2;
                    byte[] tlm = new byte[] { (byte)((TypeDim << 4) | id), (byte)size }.Concat(response.Skip(offset).Take(size)).ToArray();
                    ushort check = crc.Of(tlm, tlm.Length);
                    send(ProtocolDim, tlm.Concat(new[] { (byte)(check >> 8), (byte)check }).ToArray(), 1);
                }
            }
        }

        private byte[] Answer(byte[] message)
        {
            int at = 1;
            ReadLength(message, ref at);
            byte seq = message[at++];
            int length = ReadLength(message, ref at);
            byte[] payload = message.Skip(at).Take(length).ToArray();

            byte type;
            var data = new List<byte>();
            byte status = Completed;
            switch (message[0])
            {
                case GetAttribute:
                case GetObject:
                    type = GetAttribute;
                    for (int i = 0; i < payload.Length;)
                    {
                        int objectId = ReadObjectId(payload, ref i);
                        var attributes = objects.TryGetValue(objectId, out var found) ? found : new SortedDictionary<int, byte[]>();
                        var wanted = message[0] == GetObject ? attributes.Keys.ToList() : new List<int> { payload[i++] };
                        foreach (int attributeId in wanted)
                        {
                            if (!attributes.TryGetValue(attributeId, out byte[] value))
                            {
                                status = Failed;
                                continue;
                            }
                            data.AddRange(ObjectId(objectId));
                            data.Add((byte)attributeId);
                            data.AddRange(Length(value.Length));
                            data.AddRange(value);
                        }
                    }
                    break;
                case SetAttribute:
                    type = 0x61;
                    for (int i = 0; i < payload.Length;)
                    {
                        int objectId = ReadObjectId(payload, ref i);
                        int attributeId = payload[i++];
                        int size = ReadLength(payload, ref i);
                        Set(objectId, attributeId, payload.Skip(i).Take(size).ToArray());
                        i += size;
                    }
                    break;
                case SetAttributeMask:
                    type = 0x61;
                    break;
                case Execute:
                    type = 0x62;
                    break;
                case Abort:
                default:
                    type = 0x63;
                    break;
            }
            if (status != Completed) data.Clear();

            byte[] rest = new[] { seq, status }.Concat(data).ToArray();
            return new[] { type }.Concat(Length(rest.Length)).Concat(rest).ToArray();
        }

        private void Set(int objectId, int attributeId, byte[] value)
        {
            if (!objects.TryGetValue(objectId, out var attributes)) objects[objectId] = attributes = new SortedDictionary<int, byte[]>();
            attributes[attributeId] = value;
        }

        private static int ReadLength(byte[] data, ref int at)
        {
            int first = data[at++];
            if (first < 0x80) return first;
            int value = 0;
            for (int i = 0; i < (first & 0x7F); i++) value = (value << 8) | data[at++];
            return value;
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

        /// <summary>CRC-16, polynomial 0x1021, MSB first, start 0xFFFF, as the telemetry frames carry it.</summary>
        private class CrcCcitt
        {
            internal ushort Of(byte[] data, int length)
            {
                ushort value = 0xFFFF;
                for (int i = 0; i < length; i++)
                {
                    value ^= (ushort)(data[i] << 8);
                    for (int bit = 0; bit < 8; bit++) value = (ushort)((value & 0x8000) != 0 ? (value << 1) ^ 0x1021 : value << 1);
                }
                return value;
            }
        }
    }
}
