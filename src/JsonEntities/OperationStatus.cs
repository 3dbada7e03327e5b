/*
 * Holds one status string, serialized as a single-key JSON object.
 */
namespace NorvaTra.JsonEntities
{
    public class OperationStatus
    {
        public string status { get; set; }
    }

}
