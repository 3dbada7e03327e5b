using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Topshelf.Logging;

namespace NorvaTra.Utilities
{
    /// <summary>
    /// Pulls parts out of the JSON that GatewayAgentXsltTransformation writes, as JSON text ready
    /// to be sent as a request body.
    /// </summary>
    public class JSONDataExtractor
    {
        private static readonly LogWriter _log = HostLogger.Get<JSONDataExtractor>();

        /// <summary>
        /// The compact JSON of the value of every property named <paramref name="key"/>, at any
        /// depth, in document order; with <paramref name="eachArrayElement"/> an array value gives
        /// its elements one by one. Strings are kept as written (dates are not reparsed). Empty when
        /// nothing matches or the JSON cannot be parsed.
        /// </summary>
        public static List<string> GetJsonValueStringList(string json, string key, bool eachArrayElement)
        {
            var values = new List<string>();
            try
            {
                JToken root = JToken.ReadFrom(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });
                if (root is JContainer container)
                {
                    foreach (JProperty property in container.Descendants().OfType<JProperty>().Where(p => p.Name == key))
                    {
                        if (eachArrayElement && property.Value is JArray array)
                            values.AddRange(array.Select(element => element.ToString(Formatting.None)));
                        else
                            values.Add(property.Value.ToString(Formatting.None));
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                return new List<string>();
            }
            return values;
        }
    }
}
