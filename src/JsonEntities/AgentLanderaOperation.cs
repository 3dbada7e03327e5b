/*
 * Shapes one page of operations: the outer class is itself the page root, holding link strings, an
 * operation list and statistics. Its nested Statistics type is reused by
 * AgentMirorioGetAllManagedObject.
 */
using System;
using System.Collections.Generic;

namespace NorvaTra.JsonEntities
{ 
public class AgentLanderaOperation
{
    public string next { get; set; }
    public string self { get; set; }
    public List<Operation> operations { get; set; }
    public Statistics statistics { get; set; }




/// <summary>
/// This class is nested inside AgentLanderaOperation and is referenced elsewhere as
/// AgentLanderaOperation.C8yFirmware.
/// </summary>
public class C8yFirmware
{
    public string name { get; set; }
    public string url { get; set; }
}

public class Operation
{
    public DateTime creationTime { get; set; }
    public string deviceId { get; set; }
    public string deviceName { get; set; }
    /// <summary>
    /// Non-nullable, so an absent bulk id reads as 0.
    /// </summary>
    public int bulkOperationId { get; set; }
    public string self { get; set; }
    public string id { get; set; }
    public string status { get; set; }
    public C8yFirmware c8y_Firmware { get; set; }
    public string description { get; set; }
}

public class Statistics
{
    public int currentPage { get; set; }
    public int pageSize { get; set; }
}

}
}
