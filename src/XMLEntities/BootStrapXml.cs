/*
 * Entity classes for XmlSerializer, one for each of three input files: bootstrap provisioning,
 * upgrade and config install. Only BootStrapXml sets an XmlRoot, so the other two expect a root
 * element named after the class itself. XML element names are case-sensitive, so a file's tags
 * must match the ElementName values exactly. Every value is read as a string, and an element left
 * out of the file leaves its property null.
 */
using System.Xml.Serialization;

namespace NorvaTra.XMLEntities
{
    /// <summary>
    /// Entity class for provision input file for NorvaTra
    /// </summary>
    [XmlRoot("BootStrap")]
    public class BootStrapXml
    {
        /// <summary>
        /// The interval is kept as text, so nothing checks during deserialization that it is a
        /// number.
        /// </summary>
        [XmlElement(ElementName = "agentResponseInterval")]
        public string agentResponseInterval { get; set; }
        [XmlElement(ElementName = "SerialNumber")]
        public string SerialNumber { get; set; }
        /// <summary>
        /// The property is ModelName, but the file supplies it in the element named product.
        /// </summary>
        [XmlElement(ElementName = "product")]
        public string ModelName { get; set; }
        [XmlElement(ElementName = "enterprise")]
        public string enterprise { get; set; }
        [XmlElement(ElementName = "Customer")]
        public string Customer { get; set; }
        [XmlElement(ElementName = "facility")]
        public string facility { get; set; }
        [XmlElement(ElementName = "Line1")]
        public string Line1 { get; set; }
        [XmlElement(ElementName = "Line2")]
        public string Line2 { get; set; }
        [XmlElement(ElementName = "City")]
        public string City { get; set; }
        [XmlElement(ElementName = "State")]
        public string State { get; set; }
        [XmlElement(ElementName = "Zip")]
        public string Zip { get; set; }
        [XmlElement(ElementName = "Country")]
        public string Country { get; set; }
        [XmlElement(ElementName = "Region")]
        public string Region { get; set; }
        [XmlElement(ElementName = "provisioningFile")]
        public string provisioningFile { get; set; }
        [XmlElement(ElementName = "serviceMonitorInboxPath")]
        public string serviceMonitorInboxPath { get; set; }
        /// <summary>
        /// The element name is spelled differently from the property name, and input files must use
        /// the element name exactly as written here.
        /// </summary>
        [XmlElement(ElementName = "serviceMonitorOuboxPath")]
        public string serviceMonitorOuboxPath { get; set; }
        [XmlElement(ElementName = "serviceToolInboxPath")]
        public string serviceToolInboxPath { get; set; }
        [XmlElement(ElementName = "serviceToolOutboxPath")]
        public string serviceToolOutboxPath { get; set; }

        /// <summary>
        /// Connection settings for tenant, endpoint URL, user and password, all read from the file
        /// as plain strings.
        /// </summary>
        [XmlElement(ElementName = "tenantid")]
        public string tenantid { get; set; }
        [XmlElement(ElementName = "url")]
        public string url { get; set; }
        [XmlElement(ElementName = "userid")]
        public string userid { get; set; }
        [XmlElement(ElementName = "password")]
        public string password { get; set; }
    }

    /// <summary>
    /// Entity class for upgrade input file for NorvaTra
    /// </summary>
    public class Upgrade_Information
    {
        /// <summary>
        /// With no XmlRoot set, XmlSerializer expects this file's root element to be named
        /// Upgrade_Information.
        /// </summary>
        [XmlElement(ElementName = "Serial_Number")]
        public string Serial_Number { get; set; }

        [XmlElement(ElementName = "Release_Notes")]
        public string Release_Notes { get; set; }

        [XmlElement(ElementName = "Firmware_Version")]
        public string Firmware_Version { get; set; }

        [XmlElement(ElementName = "Firmware_Update")]
        public string Firmware_Update { get; set; }

        /// <summary>
        /// The start time stays a string, so no date format is checked when the file is read.
        /// </summary>
        [XmlElement(ElementName = "UpgradeStartTime")]
        public string UpgradeStartTime { get; set; }

    }

    /// <summary>
    /// Entity class for config installer input file for NorvaTra
    /// </summary>
    public class Install_Information
    {
        /// <summary>
        /// With no XmlRoot set, the root element must be named Install_Information, and this
        /// element holds only the sequence zip file's name.
        /// </summary>
        [XmlElement(ElementName = "SequenceZipFileName")]
        public string SequenceZipFileName { get; set; }

    }
}
