using System.Collections.Generic;

namespace NorvaTra.JsonEntities
{ 
    /// <summary>
    /// Statistics reuses the nested type from AgentLanderaOperation.
    /// </summary>
    internal class AgentMirorioGetAllManagedObject
    {
        public string self { get; set; }
        public List<ManagedObjectMiroRio> managedObjects { get; set; }
        public AgentLanderaOperation.Statistics statistics { get; set; }
    }

}
