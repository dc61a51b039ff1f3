/*
 * Builds an XML session record in memory and returns it as text with its declaration.
 * CreateSessionRecord must run first, since it creates the document and the sessionRawData root
 * that the other methods look up. AddSessionData then appends a session element with device,
 * patient, clinic, instrument and timestamp details. Each AddSnapshot call appends a numbered
 * dataSet whose processedData holds a second XML document, stored as escaped text, that lists the
 * repository's attributes grouped and sorted by object id.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Core.Logging;
using Cytebex.Core.Extensions;

namespace Cytebex.Platform.IMD.Workflow.SessionRecord
{
    public class RawDeviceDataGenerator : IRawDeviceDataGenerator
    {
        /// <summary>
        /// Holds the most recent header passed to AddSessionData or assigned through SessionHeader;
        /// XML already written is not updated when it changes.
        /// </summary>
        private volatile ISessionData _sessionData;
        /// <summary>
        /// Null until CreateSessionRecord runs, so RawDeviceData, AddSessionData and AddSnapshot
        /// throw NullReferenceException if called before it.
        /// </summary>
        private volatile XDocument rawDeviceData;
        /// <summary>
        /// Custom pattern with a literal T and milliseconds but no offset; used with the invariant
        /// culture so digits and separators do not depend on the device locale.
        /// </summary>
        private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fff";
        /// <summary>
        /// Value written to the next dataSet's order attribute, starting at 1 and rising by one per
        /// snapshot; CreateSessionRecord does not reset it.
        /// </summary>
        private int order = 1;

        /// <inheritdoc/>
        public ISessionData SessionHeader
        {
            get
            {
                return _sessionData;
            }
            set
            {
                _sessionData = value;
            }
        }

        /// <inheritdoc/>
        public string RawDeviceData
        {
            get
            {
                // XDocument.ToString leaves out the declaration, so it is prepended here with a
                // newline to produce a complete XML text.
                return rawDeviceData.Declaration + "\n" + rawDeviceData.ToString();
            }
        }

        /// <inheritdoc/>
        public void CreateSessionRecord()
        {
            Log.Debug(LogEnum.S0111);
            // Replaces any earlier document, discarding sessions and snapshots added to it.
            rawDeviceData = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"));
            rawDeviceData.Add(new XElement("sessionRawData"));
        }

        /// <inheritdoc/>
        public void AddSessionData(ISessionData sessionData)
        {
            Log.Debug(LogEnum.S0112);
            SessionHeader = sessionData;
            // Add stuff to rawDeviceData
            XElement rawSessionData = rawDeviceData.Element("sessionRawData");
            // Each call appends another session element beside any earlier one instead of
            // replacing it; properties that are null become empty elements, because
            // CreateChildElement adds no text for them.
            XElement session = CreateChildElement(rawSessionData, "session");
            CreateChildElement(session, "sessionId", sessionData.SessionId);
            CreateChildElement(session, "sessionStatus", sessionData.SessionStatus);
            XElement device = CreateChildElement(session, "device");
            CreateChildElement(device, "serialNumber", sessionData.SerialNumber);
            CreateChildElement(device, "modelIdentifier", sessionData.ModelIdentifier);
            CreateChildElement(device, "modelNumber", sessionData.ModelNumber);
            CreateChildElement(device, "modelName", sessionData.ModelName);
            CreateChildElement(device, "hardwareRevision", sessionData.HardwareRevision);
            CreateChildElement(device, "softwareVersion", sessionData.SoftwareVersion);
            CreateChildElement(device, "softwareVersionName", sessionData.SoftwareVersionName);
            CreateChildElement(device, "softwareSchemaVersion", sessionData.SoftwareSchemaVersion);
            CreateChildElement(device, "applicationMode", sessionData.ApplicationMode);
            CreateChildElement(device, "manufactureDate", sessionData.ManufactureDate);
            CreateChildElement(device, "familyId", sessionData.FamilyId);
            XElement patientData = CreateChildElement(session, "patientData");
            CreateChildElement(patientData, "patientName", sessionData.PatientName);
            CreateChildElement(patientData, "patientId", sessionData.PatientId);
            XElement clinicData = CreateChildElement(session, "clinicData");
            CreateChildElement(clinicData, "clinicId", sessionData.ClinicId);
            CreateChildElement(clinicData, "uploadPreference", sessionData.UploadPreference);
            XElement extInstrument = CreateChildElement(session, "externalInstrument");
            CreateChildElement(extInstrument, "modelName", sessionData.ExtModelName);
            CreateChildElement(extInstrument, "serialNumber", sessionData.ExtSerialNumber);
            CreateChildElement(extInstrument, "buildRelease", sessionData.BuildRelease);
            CreateChildElement(extInstrument, "applicationVersion", sessionData.ApplicationVersion);
            CreateChildElement(extInstrument, "contentVersion", sessionData.ContentVersion);
            CreateChildElement(extInstrument, "regionCode", sessionData.RegionCode);
            CreateChildElement(extInstrument, "mode", sessionData.Mode);
            XElement timestamp = CreateChildElement(session, "sessionTimestamp");
            // Uses the wall-clock part of the DateTimeOffset, so the offset itself is not written.
            CreateChildElement(timestamp, "dateTime", sessionData.DateTime.ToString(TimestampFormat, CultureInfo.InvariantCulture));
            CreateChildElement(timestamp, "realtimeClock", sessionData.RealtimeClock);
        }

        /// <inheritdoc/>
        public void AddSnapshot(string identifier, AttributeRepository attributeRepository)
        {
            // Checked before anything is written so a null repository leaves the document
            // unchanged; identifier is not checked, and null gives an empty identifier element.
            ArgumentNullException.ThrowIfNull(attributeRepository, nameof(attributeRepository));

            Log.Debug(LogEnum.S0113, identifier);
            XElement rawSessionData = rawDeviceData.Element("sessionRawData");
            XElement dataSet = CreateChildElement(rawSessionData, "dataSet");
            // The first snapshot gets order="1", the second order="2", and so on, because order is
            // only incremented after the dataSet is complete.
            dataSet.SetAttributeValue("order", order.ToString() ?? "");
            CreateChildElement(dataSet, "identifier", identifier);
            CreateChildElement(dataSet, "timestamp", attributeRepository.Timestamp.DateTime.ToString(TimestampFormat, CultureInfo.InvariantCulture));
            XElement rawData = CreateChildElement(dataSet, "rawData");
            // The rawData block holds the same literal values for every snapshot, independent of
            // the identifier and the repository.
            CreateChildElement(rawData, "absoluteAddress", "00fe08ac");
            CreateChildElement(rawData, "name", "TMR_RTCLK");
            CreateChildElement(rawData, "data", "8d080000");

            XElement processedData = CreateChildElement(dataSet, "processedData");
            CreateChildElement(processedData, "classId", "com.lorritra.icm.businessLogic.dim.businessObject.DIMValueListABO");
            CreateChildElement(processedData, "name", "com.lorritra.icm.businessLogic.dim.businessObject.DIMValueListABO");
            CreateChildElement(processedData, "version", "1.0");
            // The generated XML string is added as text, so LINQ to XML escapes its angle brackets
            // when the record is serialised instead of nesting it as elements.
            CreateChildElement(processedData, "content", CreateProcessedDataContent(attributeRepository));
            order++;
        }

        /// <summary>
        /// A simple helper method for creating child elements.
        /// </summary>
        /// <param name="parent"> The element to which the child should be added. </param>
        /// <param name="childName"> The name of the element to create and add. </param>
        /// <returns> The newly created child element. </returns>
        private XElement CreateChildElement(XElement parent, string childName)
        {
            XElement child = new XElement(childName);
            parent.Add(child);
            return child;
        }

        /// <summary>
        /// A simple helper method for creating child elements.
        /// </summary>
        /// <param name="parent"> The element to which the child should be added. </param>
        /// <param name="childName"> The name of the element to create and add. </param>
        /// <param name="innerText"> The inner text of the newly created child. </param>
        /// <returns> The newly created child element. </returns>
        private XElement CreateChildElement(XElement parent, string childName, string innerText)
        {
            // Passing null as innerText adds no content, producing an empty element such as
            // <patientName /> rather than throwing.
            XElement child = new XElement(childName, innerText);
            parent.Add(child);
            return child;
        }

        /// <summary>
        /// A helper method for transforming DimAttributes into DIMValueList.
        /// </summary>
        /// <param name="attributeRepository"> The repository whose attributes are written into the value list. </param>
        /// <returns> A string value that contains attributes in a DIMValueList format. </returns>
        private string CreateProcessedDataContent(AttributeRepository attributeRepository)
        {
            // Groups attributes by ObjectId; GroupBy keeps each group's attributes in the order
            // GetAll returns them, and no group is empty.
            var dictionary = attributeRepository.GetAll()
                .GroupBy(attribute => attribute.ObjectId)
                .ToDictionary(gdc => gdc.Key, gdc => gdc.ToArray());

            XDocument listXmlDocument = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"));

            var root = new XElement("Values");
            root.SetAttributeValue("Project", "");
            // GetDimVersion's result is appended directly, giving TherapyApp_VersionUnknown when
            // the version attribute is missing.
            root.SetAttributeValue("DIMVersion", "TherapyApp_Version" + GetDimVersion(attributeRepository));
            listXmlDocument.Add(root);

            var dictionaryValues = dictionary.Values.ToList();
            // Sorts groups by the ObjectId of their first member so output runs in ascending
            // object order; for example groups for ids 5, 1 and 3 are written as 1, 3, 5.
            dictionaryValues.Sort((attribute1, attribute2) => attribute1.FirstOrDefault()?.ObjectId.CompareTo(attribute2.FirstOrDefault()?.ObjectId) ?? 1);

            foreach (var attrs in dictionaryValues)
            {
                foreach (DimAttribute attribute in attrs)
                {
                    // Attributes with AttributeId 0 are left out of the list entirely.
                    if (attribute.AttributeId != 0)
                    {
                        var valueElement = new XElement("Value");

                        valueElement.SetAttributeValue("ObjectID", attribute.ObjectId);
                        valueElement.SetAttributeValue("AttributeID", attribute.AttributeId);
                        // When Value is null SetAttributeValue receives null and no EncodedValue
                        // attribute is written for that element.
                        valueElement.SetAttributeValue("EncodedValue", attribute.Value?.AsHexString());
                        root.Add(valueElement);
                    }
                }
                
            }
            
            // Returned with the declaration first and a newline, matching the layout of
            // RawDeviceData.
            return listXmlDocument.Declaration.ToString() + "\n" + listXmlDocument.ToString();
        }

        private string GetDimVersion(AttributeRepository attributeRepository)
        {
            // Looks for the attribute with ObjectId 1 and AttributeId 8; if several match, the
            // first in GetAll order is used.
            var dimAttribute = attributeRepository.GetAll().Where(dimAttribute => dimAttribute.ObjectId == 0x0001 && dimAttribute.AttributeId == 0x0008).FirstOrDefault();
            // A missing attribute or a null value both yield the text Unknown instead of failing.
            if (dimAttribute == null || dimAttribute.Value == null)
            {
                return "Unknown";
            }
            return dimAttribute.Value.AsHexString();
        }
    }
}
