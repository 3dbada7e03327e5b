/*
 * Maps one page of firmware managed objects, with its self link and the shared Statistics paging.
 */
using System.Collections.Generic;

namespace NorvaTra.JsonEntities
{
    public class AgentServiceToolAllfirmware
    {
        public string self { get; set; }
        public List<FirmwareManagedObject> managedObjects { get; set; }
        public Statistics statistics { get; set; }
    }

}
