using System.Collections.Specialized;
using System.Configuration;

namespace NorvaTra.Utilities
{
    /// <summary>
    /// The appSettings of App.config.
    /// </summary>
    public static class AppConfigReader
    {
        public static NameValueCollection Settings => ConfigurationManager.AppSettings;
    }
}
