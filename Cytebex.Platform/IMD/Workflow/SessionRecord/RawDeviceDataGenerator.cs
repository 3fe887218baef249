/*
 * Builds an in-memory XML session record. CreateSessionRecord must run first to create the
 * document and its sessionRawData root. AddSessionData then appends one session element with
 * device, patient, clinic, external-instrument and timestamp groups, and stores the header. Each
 * AddSnapshot appends a numbered dataSet that holds one rawData element per object id, with
 * attribute values written as hex. RawDeviceData renders the finished document with its XML
 * declaration on the first line.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Cytebex.Platform.Common.Extensions;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using Cytebex.Platform.Logging;

namespace Cytebex.Platform.IMD.Workflow.SessionRecord
{
    public class RawDeviceDataGenerator
    {
        /// <summary>
        /// Millisecond precision with no offset suffix; every use pairs it with InvariantCulture so
        /// the output does not depend on the machine's culture.
        /// </summary>
        private const String TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fff";
        private volatile XDocument rawDeviceData;
        private volatile SessionData _sessionData;

        /// <summary>
        /// Numbers the dataSet elements from 1. CreateSessionRecord does not reset it, so a second
        /// record made by the same instance continues the count.
        /// </summary>
        private int order = 1;

        public SessionData SessionHeader
        {
            get { return _sessionData; }
            set { _sessionData = value; }
        }

        public String RawDeviceData
        {
            // XDocument.ToString leaves out the declaration, so it is written separately and
            // followed by a newline.
            get { return rawDeviceData.Declaration + "\n" + rawDeviceData.ToString(); }
        }

        public void CreateSessionRecord()
        {
            Log.Debug(LogEnum.S0111);
            // Replaces any earlier document, which discards the session and snapshots added
            // before.
            rawDeviceData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
            rawDeviceData.Add(new XElement("sessionRawData"));
        }

        public void AddSessionData(SessionData sessionData)
        {
            Log.Debug(LogEnum.S0112);
            // Stored so that each later AddSnapshot reuses this header's DateTime; AddSnapshot
            // dereferences it, so a header must be set first.
            SessionHeader = sessionData;
            var rawDeviceDataRootNodes = rawDeviceData.Element("sessionRawData");
            var sessionDataRootNode = CreateChildElement(rawDeviceDataRootNodes, "session");
            CreateChildElement(sessionDataRootNode, "sessionId", sessionData.SessionId);
            CreateChildElement(sessionDataRootNode, "sessionStatus", sessionData.SessionStatus);

            var deviceNode = CreateChildElement(sessionDataRootNode, "device");

            CreateChildElement(deviceNode, "serialNumber", sessionData.SerialNumber);
            CreateChildElement(deviceNode, "modelName", sessionData.ModelName);
            CreateChildElement(deviceNode, "modelNumber", sessionData.ModelNumber);
            CreateChildElement(deviceNode, "hardwareVersion", sessionData.HardwareVersion);
            CreateChildElement(deviceNode, "firmwareVersion", sessionData.FirmwareVersion);
            CreateChildElement(deviceNode, "dimInterfaceRevision", sessionData.DimVersion);
            CreateChildElement(deviceNode, "applicationMode", sessionData.ApplicationMode);
            CreateChildElement(deviceNode, "applicationStatus", sessionData.ApplicationSatus);
            CreateChildElement(deviceNode, "manufactureDate", sessionData.ManufactureDate);
            CreateChildElement(deviceNode, "familyId", sessionData.FamilyId);

            var patientDataNode = CreateChildElement(sessionDataRootNode, "patientData");

            CreateChildElement(patientDataNode, "patientName", sessionData.PatientName);
            CreateChildElement(patientDataNode, "patientId", sessionData.PatientId);

            var clinicDataNode = CreateChildElement(sessionDataRootNode, "clinicData");
            CreateChildElement(clinicDataNode, "clinicId", sessionData.ClinicId);
            CreateChildElement(clinicDataNode, "uploadPreference", sessionData.UploadPreference);

            var externalInstrumentNode = CreateChildElement(sessionDataRootNode, "externalInstrument");

            CreateChildElement(externalInstrumentNode, "modelName", sessionData.ExtModelName);
            CreateChildElement(externalInstrumentNode, "serialNumber", sessionData.ExtSerialNumber);
            CreateChildElement(externalInstrumentNode, "buildRelease", sessionData.BuildRelease);
            CreateChildElement(externalInstrumentNode, "applicationVersion", sessionData.ApplicationVersion);
            CreateChildElement(externalInstrumentNode, "contentVersion", sessionData.ContentVersion);
            CreateChildElement(externalInstrumentNode, "regionCode", sessionData.RegionCode);
            CreateChildElement(externalInstrumentNode, "mode", sessionData.Mode);

            var sessionTimestampNode = CreateChildElement(sessionDataRootNode, "sessionTimestamp");
            CreateChildElement(sessionTimestampNode, "dateTime",
                sessionData.DateTime.ToString(TimestampFormat, System.Globalization.CultureInfo.InvariantCulture));
            CreateChildElement(sessionTimestampNode, "realtimeClock", sessionData.RealtimeClock);
        }

        public void AddSnapshot(String identifier, AttributeRepository attributeRepository)
        {
            Log.Debug(LogEnum.S0113, null, nameof(AddSnapshot), "RawDeviceDataGenerator.cs", 130, identifier);
            var rawDeviceDataRootNodes = rawDeviceData.Element("sessionRawData");
            var snapshot = CreateChildElement(rawDeviceDataRootNodes, "dataSet");
            snapshot.SetAttributeValue("order", $"{order}");
            CreateChildElement(snapshot, "identifier", identifier);
            // Every dataSet carries the session's timestamp, not the time the snapshot was taken,
            // so all snapshots in a record share one time value.
            CreateChildElement(snapshot, "timestamp",
                SessionHeader.DateTime.ToString(TimestampFormat, System.Globalization.CultureInfo.InvariantCulture));
            // Incremented only after the attribute is written, so the first snapshot gets order 1,
            // the second gets 2, and so on.
            order++;
            // Grouping by ObjectId gives one array per object, with the attributes in the order
            // the repository returned them. Each array becomes one rawData element.
            foreach (var objectAttributes in attributeRepository.GetAll().GroupBy(attribute => attribute.ObjectId)
                         .ToDictionary(gdc => gdc.Key, gdc => gdc.ToArray()).Values)
            {
                var attributeElement = CreateElementForAttributes(objectAttributes);
                if (attributeElement != null)
                {
                    snapshot.Add(attributeElement);
                }
            }
        }

        private XElement CreateChildElement(XElement parent, String childName)
        {
            XElement child = new XElement(childName) { };
            parent.Add(child);
            return child;
        }

        /// <summary>
        /// XElement ignores null content, so a null innerText still adds the child as an empty
        /// element.
        /// </summary>
        private XElement CreateChildElement(XElement parent, String childName, String innerText)
        {
            XElement child = new XElement(childName, innerText);
            parent.Add(child);
            return child;
        }

        /// <summary>
        /// Turns one object's attributes into a rawData element with an id child and a data child.
        /// GroupBy never yields an empty group, so the else branch handles two or more attributes.
        /// </summary>
        private XElement CreateElementForAttributes(DimAttribute[] attributes)
        {
            XElement rawData = new XElement("rawData");
            if (attributes.Count() == 1)
            {
                // A single attribute is addressed as "0x" plus the unpadded hex object id, a dot,
                // and the attribute id in its default string form. Its data is the bare hex of the
                // value.
                var objectIdAttribute = new XElement("id",
                    $"0x{attributes[0].ObjectId.AsUnpaddedHexString()}.{attributes[0].AttributeId}");
                var attributeDataElement = new XElement("data",
                    attributes[0].Value.AsHexString(" ").Replace(" ", ""));
                rawData.Add(objectIdAttribute);
                rawData.Add(attributeDataElement);
            }
            else
            {
                // With several attributes the id names only the object. Each attribute is instead
                // identified inside data as a run of attribute id, encoded length, then value.
                var objectIdAttribute = new XElement("id", "0x" + attributes[0].ObjectId.AsUnpaddedHexString());
                string data = "";
                foreach (var attribute in attributes)
                {
                    var id = attribute.AttributeId.AsHexString(false);
                    var length =
                        attribute.Value.Count() == 0
                            ? "00"
                            : EncodingProtocol.EncodeLength(attribute.Value.Count()).AsHexString(" ");
                    var attributeValue = attribute.Value.AsHexString(" ");
                    data += $"{id}{length}{attributeValue}";
                }

                // Separators are removed once after concatenation, so data ends up as one
                // continuous hex string.
                data = data.Replace(" ", "");
                var attributeDataElement = new XElement("data", data);
                rawData.Add(objectIdAttribute);
                rawData.Add(attributeDataElement);
            }

            return rawData;
        }
    }
}
