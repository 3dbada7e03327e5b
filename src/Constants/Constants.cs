using System.Net.Http;
using RestSharp;

namespace NorvaTra.Constants
{
    /// <summary>
    /// One shared HttpClient for the whole process and one RestClient per thread, so that code does
    /// not create a new client for every request and a call's URL and credentials stay its own.
    /// </summary>
    public static class AppObjects
    {
        public static readonly HttpClient httpClient = new HttpClient();
        private static readonly System.Threading.ThreadLocal<RestClient> restClients = new System.Threading.ThreadLocal<RestClient>(() => new RestClient());
        public static RestClient restClient => restClients.Value;
    }
    public sealed class DeviceTypeQualifiedNames
    {
        public const string CSM = "CONNEX SPOT MONITOR";
        public const string SPOT4400 = "SPOT 4400";
        public const string PROBP3400 = "PROBP 3400";
        public const string CP150_FMD = "CP150_FMD";
        public const string BRAUN6000 = "BRAUN 6000";
        public const string RV700 = "RV700";
        public const string PMP = "PMP";
    }

    /// <summary>
    /// XSLT file names per device type. CVSM has a file name but no entry in
    /// DeviceTypeQualifiedNames.
    /// </summary>
    public sealed class DeviceTypeXSLTFileNames
    {
        public const string CSM = "csm.xsl";
        public const string CVSM = "cvsm.xsl";
        public const string SPOT4400 = "spot4400.xsl";
        public const string PROBP3400 = "probp3400.xsl";
        public const string CP150 = "cp150_fmd.xsl";
        public const string BRAUN6000 = "braun6000.xsl";
        public const string RV700 = "rv700.xsl";
    }
  
}
