/*
 * Builds an XML session record in a fixed order of calls. CreateSessionRecord must run first,
 * because it creates the document with its declaration and the sessionRawData root. AddSessionData
 * then appends a session element with device, patient, clinic, external instrument and timestamp
 * groups, and stores the header. Each AddSnapshot appends a numbered dataSet of hex attribute data
 * and reads its timestamp from that stored header, so the session must be added before any
 * snapshot. RawDeviceData returns the whole record as text.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Workflow.Data;
using Cytebex.Services.Workflow.Execution.Protocol;

namespace Cytebex.Services.Workflow.SessionRecord
{
    public class RawDeviceDataGenerator
    {
        /// <summary>
        /// The invariant culture is used with this pattern, so the output does not depend on the
        /// machine locale. The pattern has no offset part, so only the clock time held by the
        /// DateTimeOffset is printed.
        /// </summary>
        private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fff";
        private volatile SessionData _sessionData;
        /// <summary>
        /// Gives the next dataSet its order value. It starts at 1 and rises by one per snapshot for
        /// the life of the instance, and CreateSessionRecord does not reset it.
        /// </summary>
        private int order = 1;

        public SessionData SessionHeader
        {
            get => _sessionData;
            set => _sessionData = value;
        }

        public string RawDeviceData
        {
            get
            {
                // XDocument.ToString leaves out the XML declaration, so the declaration is written
                // separately and joined with a newline. This throws if CreateSessionRecord has not
                // run.
                return rawDeviceData.Declaration.ToString() + "\n" + rawDeviceData.ToString();
            }

        }

        private volatile XDocument rawDeviceData;

        public void CreateSessionRecord()
        {
            Log.Debug(LogEnum.WorkflowCreatingSessionRecord);

            rawDeviceData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
            // Every later add finds this root by its name.
            rawDeviceData.Add(new XElement("sessionRawData"));
        }

        public void AddSessionData(SessionData sessionData)
        {
            Log.Debug(LogEnum.WorkflowAddingSessionDataToSessionRecord);
            // The header is stored so that AddSnapshot can stamp each dataSet with the session
            // time.
            SessionHeader = sessionData;

            // Element returns null when CreateSessionRecord has not run, and the first
            // CreateChildElement call then throws.
            XElement sessionRawData = rawDeviceData.Element("sessionRawData");
            XElement session = CreateChildElement(sessionRawData, "session");
            CreateChildElement(session, "sessionId", sessionData.SessionId);
            CreateChildElement(session, "sessionStatus", sessionData.SessionStatus);

            XElement device = CreateChildElement(session, "device");
            CreateChildElement(device, "serialNumber", sessionData.SerialNumber);
            CreateChildElement(device, "modelName", sessionData.ModelName);
            CreateChildElement(device, "modelNumber", sessionData.ModelNumber);
            CreateChildElement(device, "hardwareVersion", sessionData.HardwareVersion);
            CreateChildElement(device, "firmwareVersion", sessionData.FirmwareVersion);
            CreateChildElement(device, "dimInterfaceRevision", sessionData.DimVersion);
            CreateChildElement(device, "applicationMode", sessionData.ApplicationMode);
            CreateChildElement(device, "applicationStatus", sessionData.ApplicationSatus);
            CreateChildElement(device, "manufactureDate", sessionData.ManufactureDate);
            CreateChildElement(device, "familyId", sessionData.FamilyId);

            XElement patientData = CreateChildElement(session, "patientData");
            CreateChildElement(patientData, "patientName", sessionData.PatientName);
            CreateChildElement(patientData, "patientId", sessionData.PatientId);

            XElement clinicData = CreateChildElement(session, "clinicData");
            CreateChildElement(clinicData, "clinicId", sessionData.ClinicId);
            CreateChildElement(clinicData, "uploadPreference", sessionData.UploadPreference);

            XElement externalInstrument = CreateChildElement(session, "externalInstrument");
            CreateChildElement(externalInstrument, "modelName", sessionData.ExtModelName);
            CreateChildElement(externalInstrument, "serialNumber", sessionData.ExtSerialNumber);
            CreateChildElement(externalInstrument, "buildRelease", sessionData.BuildRelease);
            CreateChildElement(externalInstrument, "applicationVersion", sessionData.ApplicationVersion);
            CreateChildElement(externalInstrument, "contentVersion", sessionData.ContentVersion);
            CreateChildElement(externalInstrument, "regionCode", sessionData.RegionCode);
            CreateChildElement(externalInstrument, "mode", sessionData.Mode);

            XElement sessionTimeStamp = CreateChildElement(session, "sessionTimestamp");
            // Gives year-month-day, a literal T, then hours:minutes:seconds with milliseconds.
            CreateChildElement(sessionTimeStamp, "dateTime", sessionData.DateTime.ToString(TimestampFormat, System.Globalization.CultureInfo.InvariantCulture));
            CreateChildElement(sessionTimeStamp, "realtimeClock", sessionData.RealtimeClock);
        }

        public void AddSnapshot(string identifier, AttributeRepository attributeRepository)
        {
            Log.Debug(LogEnum.WorkflowAddingSnapshotToSessionRecord, identifier);

            XElement sessionRawData = rawDeviceData.Element("sessionRawData");
            XElement dataSet = CreateChildElement(sessionRawData, "dataSet");
            // The current counter is written before the increment below, so the first snapshot
            // gets order "1", the second "2", and so on.
            dataSet.SetAttributeValue("order", order.ToString() ?? "");

            CreateChildElement(dataSet, "identifier", identifier);
            // Each dataSet carries the session timestamp, not the time the snapshot was taken.
            CreateChildElement(dataSet, "timestamp", SessionHeader.DateTime.ToString(TimestampFormat, System.Globalization.CultureInfo.InvariantCulture));
            order++;

            // Attributes are grouped by ObjectId, and each group becomes one rawData element under
            // the dataSet.
            var attributesGroupedByObject = attributeRepository.GetAll()
                 .GroupBy(attribute => attribute.ObjectId)
                 .ToDictionary(gdc => gdc.Key, gdc => gdc.ToArray());

            foreach (var attributeArray in attributesGroupedByObject.Values)
            {
                XElement rawData = CreateElementForAttributes(attributeArray);
                if (rawData != null)
                {
                    dataSet.Add(rawData);
                }
            }
        }

        /// <summary>
        /// Appends a new empty element under parent and returns it, so callers can nest further
        /// children.
        /// </summary>
        private XElement CreateChildElement(XElement parent, string childName)
        {
            XElement child = new XElement(childName);
            parent.Add(child);
            return child;
        }

        /// <summary>
        /// Same as above with text content. A null innerText gives an empty element.
        /// </summary>
        private XElement CreateChildElement(XElement parent, string childName, string innerText)
        {
            XElement child = new XElement(childName, innerText);
            parent.Add(child);
            return child;
        }

        /// <summary>
        /// Encodes one object's attributes. A single attribute gives the id
        /// "0x&lt;object&gt;.&lt;attribute&gt;" and its value as continuous hex. Several attributes
        /// give the id "0x&lt;object&gt;" and data that joins, for each attribute, its id in hex,
        /// its encoded length and its value bytes.
        /// </summary>
        private XElement CreateElementForAttributes(DimAttribute[] attributes)
        {
            XElement rawData = new XElement("rawData");

            if (attributes.Count() == 1)
            {
                rawData.Add(new XElement("id", String.Format("0x{0}.{1}",
                    attributes[0].ObjectId.AsUnpaddedHexString(), attributes[0].AttributeId)));
                rawData.Add(new XElement("data", attributes[0].Value.AsHexString(" ").Replace(" ",
                    "")));
            }
            else
            {
                // Every attribute in the group shares the same ObjectId from the grouping, so the
                // first element names the object.
                rawData.Add(new XElement("id", "0x" + attributes[0].ObjectId.AsUnpaddedHexString()));
                string data = "";
                foreach (DimAttribute attribute in attributes)
                {
                    string attributeId = attribute.AttributeId.AsHexString(false);
                    int size = attribute.Value.Count();
                    // An empty value gets the length "00" instead of a call to EncodeLength.
                    string sizeBytes = size == 0 ? "00" : EncodingProtocol.EncodeLength(attribute.Value.Count()).AsHexString(" ");
                    string internalValue = attribute.Value.AsHexString(" ");
                    data += attributeId + sizeBytes + internalValue;
                }
                // The separators that AsHexString adds are removed, so data is one unbroken hex
                // string.
                data = data.Replace(" ", "");
                rawData.Add(new XElement("data", data));
            }
            return rawData;
        }
    }
}
