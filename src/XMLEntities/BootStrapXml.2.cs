using System.Xml.Serialization;

namespace NorvaTra.XMLEntities
{
    /// <summary>
    /// Maps the start-up settings file; element names are matched case-sensitively, so "product"
    /// fills ModelName and the misspelt "serviceMonitorOuboxPath" must stay as written to keep
    /// reading existing files.
    /// </summary>
    [XmlRoot("BootStrap")]
    public class BootStrapXml
    {
        [XmlElement("agentResponseInterval")]
        public string agentResponseInterval { get; set; }

        [XmlElement("SerialNumber")]
        public string SerialNumber { get; set; }

        [XmlElement("product")]
        public string ModelName { get; set; }

        [XmlElement("enterprise")]
        public string enterprise { get; set; }

        [XmlElement("Customer")]
        public string Customer { get; set; }

        [XmlElement("facility")]
        public string facility { get; set; }

        [XmlElement("Line1")]
        public string Line1 { get; set; }

        [XmlElement("Line2")]
        public string Line2 { get; set; }

        [XmlElement("City")]
        public string City { get; set; }

        [XmlElement("State")]
        public string State { get; set; }

        [XmlElement("Zip")]
        public string Zip { get; set; }

        [XmlElement("Country")]
        public string Country { get; set; }

        [XmlElement("Region")]
        public string Region { get; set; }

        [XmlElement("provisioningFile")]
        public string provisioningFile { get; set; }

        [XmlElement("serviceMonitorInboxPath")]
        public string serviceMonitorInboxPath { get; set; }

        /// <summary>
        /// The element name keeps the spelling "Oubox"; ReadBootstrapfileXml matches the same
        /// string.
        /// </summary>
        [XmlElement("serviceMonitorOuboxPath")]
        public string serviceMonitorOuboxPath { get; set; }

        [XmlElement("serviceToolInboxPath")]
        public string serviceToolInboxPath { get; set; }

        [XmlElement("serviceToolOutboxPath")]
        public string serviceToolOutboxPath { get; set; }

        [XmlElement("tenantid")]
        public string tenantid { get; set; }

        [XmlElement("url")]
        public string url { get; set; }

        [XmlElement("userid")]
        public string userid { get; set; }

        [XmlElement("password")]
        public string password { get; set; }

    }
}
