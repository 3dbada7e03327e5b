using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Newtonsoft.Json.Linq;
using Topshelf.Logging;

namespace NorvaTra.Utilities
{
    /// <summary>
    /// Turns a device config file ("&lt;Model&gt;-&lt;Serial&gt;_config.xml") into the JSON text of
    /// DataContracts.InputFileData in two XSLT 1.0 passes: the model's stylesheet writes a mapping
    /// XML, and the generic stylesheet writes that XML as JSON.
    /// </summary>
    public static class GatewayAgentXsltTransformation
    {
        private static readonly LogWriter _log = HostLogger.Get(typeof(GatewayAgentXsltTransformation).FullName);

        /// <summary>
        /// The device stylesheet gets <paramref name="deviceId"/> as the xsl:param "deviceId" and
        /// writes it as the source id of the measurement and of every event. Unlike most helpers
        /// here this throws on any failure (unreadable or malformed XML, a stylesheet that cannot
        /// be loaded, a transform stopped by xsl:message, output that is not JSON): the caller
        /// deletes the file when it does. All files are closed when it returns or throws.
        /// </summary>
        public static string GenerateJSON(string xmlFilePath, string deviceXsltFilePath, string jsonXsltFilePath, string deviceId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(xmlFilePath))
                    throw new ArgumentException("No config file path given", nameof(xmlFilePath));

                XslCompiledTransform deviceTransform = LoadStylesheet(deviceXsltFilePath);
                XslCompiledTransform jsonTransform = LoadStylesheet(jsonXsltFilePath);

                var arguments = new XsltArgumentList();
                arguments.AddParam("deviceId", string.Empty, deviceId ?? string.Empty);

                // First pass: the config file to the mapping XML. ConformanceLevel.Fragment lets
                // the writer be closed without a second error when a transform stops half way.
                var mappingXml = new StringBuilder();
                var inputSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var stream = new FileStream(xmlFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (XmlReader input = XmlReader.Create(stream, inputSettings))
                using (XmlWriter output = XmlWriter.Create(mappingXml, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                {
                    deviceTransform.Transform(input, arguments, output);
                }

                // Second pass: the mapping XML to JSON text.
                string json;
                using (XmlReader input = XmlReader.Create(new StringReader(mappingXml.ToString()), inputSettings))
                using (var output = new StringWriter(CultureInfo.InvariantCulture))
                {
                    jsonTransform.Transform(input, null, output);
                    json = output.ToString();
                }

                // Throws JsonReaderException when the text is not one JSON value.
                JToken.Parse(json);
                _log.Debug(MethodBase.GetCurrentMethod()?.Name + " transformed " + Path.GetFileName(xmlFilePath));
                return json;
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("{0}: {1} could not be transformed: {2}", MethodBase.GetCurrentMethod()?.Name, xmlFilePath, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Loads and compiles a stylesheet from a file path (relative paths are taken from the
        /// working directory). document() and embedded scripts stay disabled, and nothing outside
        /// the file is resolved.
        /// </summary>
        private static XslCompiledTransform LoadStylesheet(string xsltFilePath)
        {
            if (string.IsNullOrWhiteSpace(xsltFilePath))
                throw new ArgumentException("No stylesheet path given", nameof(xsltFilePath));

            var transform = new XslCompiledTransform();
            using (var stream = new FileStream(xsltFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                transform.Load(reader, XsltSettings.Default, null);
            }
            return transform;
        }
    }
}
