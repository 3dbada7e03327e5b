/*
 * Deletes old files from one folder by last write time and logs each deletion; errors are logged,
 * not thrown.
 */
using System;
using System.IO;
using System.Reflection;
using Topshelf.Logging;

namespace NorvaTra.Utilities
{
    public class PurgeUtility
    {
        private static readonly LogWriter _log = HostLogger.Get<PurgeUtility>();

        /// <summary>
        /// Deletes the files of the folder last written more than maxAgeDays days ago.
        /// </summary>
        public static void PurgeDirectory(string path, int maxAgeDays)
        {
            try
            {
                // The cutoff is local now minus maxAgeDays, so 7 keeps files written in the last
                // seven days and 0 deletes every older file. Only top-level files are checked, and
                // one failed delete ends the loop.
                DateTime oldest = DateTime.Now.AddDays(-maxAgeDays);
                foreach (FileInfo file in new DirectoryInfo(path).GetFiles())
                {
                    if (file.LastWriteTime < oldest)
                    {
                        file.Delete();
                        _log.Info("PurgeDirectory deleted " + file.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
            }
        }
    }
}
