using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Topshelf.Logging;

namespace NorvaTra.Utilities
{
    /// <summary>
    /// Turns a device config file ("&lt;Model&gt;-&lt;Serial&gt;_config.xml") into the JSON text of
    /// DataContracts.InputFileData in two XSLT 1.0 passes: the model's stylesheet writes a mapping
    /// XML, and the generic stylesheet writes that XML as JSON.
    /// </summary>
    public class GatewayAgentXsltTransformation
    {
        private static readonly LogWriter _log = HostLogger.Get<GatewayAgentXsltTransformation>();

        /// <summary>
        /// Throws when the file cannot be transformed, so that the caller deletes it.
        /// </summary>
        public static string GenerateJSON(string xmlFilePath, string deviceXsltFilePath, string jsonXsltFilePath, string deviceId)
        {
            try
            {
                var arguments = new XsltArgumentList();
                arguments.AddParam("deviceId", string.Empty, deviceId ?? string.Empty);

                // ConformanceLevel.Fragment lets the writer be closed without a second error when a
                // transform stops half way.
                var mappingXml = new StringBuilder();
                using (XmlWriter output = XmlWriter.Create(mappingXml, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                {
                    LoadStylesheet(deviceXsltFilePath).Transform(xmlFilePath, arguments, output);
                }

                using (XmlReader input = XmlReader.Create(new StringReader(mappingXml.ToString())))
                using (var output = new StringWriter(CultureInfo.InvariantCulture))
                {
                    LoadStylesheet(jsonXsltFilePath).Transform(input, null, output);
                    return output.ToString();
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                throw;
            }
        }

        // The resolver finds the stylesheets a device stylesheet imports in its own folder.
        private static XslCompiledTransform LoadStylesheet(string xsltFilePath)
        {
            var transform = new XslCompiledTransform();
            transform.Load(xsltFilePath, XsltSettings.Default, new XmlUrlResolver());
            return transform;
        }
    }
}
