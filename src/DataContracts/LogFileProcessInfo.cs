/*
 * Links one operation ID to the path of a file for it.
 */
namespace NorvaTra.DataContracts
{
   public class LogFileProcessInfo
    {
        public string OperationID { get; set; }
        public string FilePath { get; set; }
    }
}
