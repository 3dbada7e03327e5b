/*
 * Pairs one device's cached details with a download file's name and full path.
 */
namespace NorvaTra.DataContracts
{
   public class DeviceConfigBase
    {
        public DeviceCacheInfo DeviceInfo { get; set; }
        public string DownLoadFileName { get; set; }
        public string DownLoadFileFullPath { get; set; }

    }
}
