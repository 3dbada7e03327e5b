/*
 * An empty class with no fields, properties or methods.
 */
namespace NorvaTra.JsonEntities
{ 
internal class AgentManagementObject
{
   
}
}
