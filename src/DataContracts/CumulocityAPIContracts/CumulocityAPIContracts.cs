/*
 * Plain property classes for device-management REST payloads: device operations and their paged
 * list wrappers, external IDs, managed-object updates, log-file, restart and firmware requests,
 * and status updates. No class holds logic; an operation carries its device's external IDs and a
 * typed body, and each list wrapper pairs a page of operations with next and self strings and page
 * statistics. Property names are written as JSON field names, so a rename changes the field a
 * name-based serializer reads or writes. ManagedObject, C8yConfiguration and C8yFirmware also
 * exist in NorvaTra.DataContracts with other shapes, so code importing both namespaces must
 * qualify them.
 */
using System;
using System.Collections.Generic;

namespace NorvaTra.DataContracts.CumulocityAPIContracts
{
    public class ManagedObject
    {
        public string name { get; set; }
        public string self { get; set; }
        public string id { get; set; }
    }
    public class ExternalId
    {
        public ManagedObject managedObject { get; set; }
        public string externalId { get; set; }
        public string self { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// PendingSMConfigOperationProcessor reads only externalIds[0] and takes its text before the
    /// first underscore as the device type, so the order of this list matters there.
    /// </summary>
    public class DeviceExternalIDs
    {
        public List<ExternalId> externalIds { get; set; }
        public string self { get; set; }
    }
    public class C8yConfigurationDump
    {
        public string id { get; set; }
    }

    public class C8yDownloadConfigFile
    {
        public string url { get; set; }
        public C8yConfigurationDump c8y_ConfigurationDump { get; set; }
    }

    /// <summary>
    /// Differs from SMConfigOperation only in its body: a download-file URL with a configuration
    /// dump ID instead of inline c8y_Configuration text.
    /// </summary>
    public class ConfigOperation
    {
        public DateTime creationTime { get; set; }
        public DeviceExternalIDs deviceExternalIDs { get; set; }
        public string deviceId { get; set; }
        public string deviceName { get; set; }
        public string self { get; set; }
        public string id { get; set; }
        public string status { get; set; }
        public C8yDownloadConfigFile c8y_DownloadConfigFile { get; set; }
        public string description { get; set; }
    }
    public class ConfigStatistics
    {
        public int currentPage { get; set; }
        public int pageSize { get; set; }
    }
    /// <summary>
    /// The same next, self, operations and statistics shape recurs in DeviceOperations,
    /// DeviceOperationsForLogFileRequest and SMConfigOperations, each with its own element type.
    /// </summary>
    public class DeviceConfigOperation
    {
        public string next { get; set; }
        public string self { get; set; }
        public List<ConfigOperation> operations { get; set; }
        public ConfigStatistics statistics { get; set; }
    }
    public class ManagedObjectUpdateData
    {
        public C8yConfigurationDump c8y_ConfigurationDump { get; set; }
    }

    /// <summary>
    /// Same as ManagedObjectUpdateData plus a status string, so one update can set the dump ID and
    /// hr_ConfigUpdate_Status together.
    /// </summary>
    public class ManagedObjectUpdateCSMData
    {
        public C8yConfigurationDump c8y_ConfigurationDump { get; set; }
        public string hr_ConfigUpdate_Status { get; set; }
    }
    public class AuthorizationInfo
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Scheme { get; set; }
    }
    public class DeviceMoveData
    {
        public string tenantId { get; set; }
        public string deviceId { get; set; }
        public string agentId { get; set; }

    }
    /// <summary>
    /// Dates and line count are nullable, so an absent value stays null;
    /// C8yLogfileRequestDeviceOperation below uses non-nullable types instead.
    /// </summary>
    public class C8yLogfileRequest
    {
        public string searchText { get; set; }
        public string logFile { get; set; }
        public DateTime? dateTo { get; set; }
        public DateTime? dateFrom { get; set; }
        public int? maximumLines { get; set; }
    }

    /// <summary>
    /// Has no members, so an instance carries information only by being present rather than null on
    /// Operation.c8y_Restart.
    /// </summary>
    public class C8yRestart
    {
    }

    public class C8yFirmware
    {
        public string name { get; set; }
        public string version { get; set; }
        public string url { get; set; }
    }

    /// <summary>
    /// Carries log-file, restart and firmware bodies side by side; LogFileRequestOperation is the
    /// same shape without the restart and firmware bodies.
    /// </summary>
    public class Operation
    {
        public DateTime creationTime { get; set; }
        public string deviceId { get; set; }
        public string deviceName { get; set; }
        public string self { get; set; }
        public string id { get; set; }
        public string status { get; set; }
        public C8yLogfileRequest c8y_LogfileRequest { get; set; }
        public string description { get; set; }
        public C8yRestart c8y_Restart { get; set; }
        public C8yFirmware c8y_Firmware { get; set; }
    }

    public class LogFileRequestOperation
    {
        public DateTime creationTime { get; set; }
        public string deviceId { get; set; }
        public string deviceName { get; set; }
        public string self { get; set; }
        public string id { get; set; }
        public string status { get; set; }
        public C8yLogfileRequest c8y_LogfileRequest { get; set; }
        public string description { get; set; }
    }
    public class Statistics
    {
        public int currentPage { get; set; }
        public int pageSize { get; set; }
    }

    public class DeviceOperations
    {
        public string next { get; set; }
        public string self { get; set; }
        public List<Operation> operations { get; set; }
        public Statistics statistics { get; set; }
    }
    public class DeviceOperationsForLogFileRequest
    {
        public string next { get; set; }
        public string self { get; set; }
        public List<LogFileRequestOperation> operations { get; set; }
        public Statistics statistics { get; set; }
    }

    public class OperationStatus
    {
        public string status { get; set; }
    }

    /// <summary>
    /// All fields are non-nullable: an unset dateFrom or dateTo holds DateTime.MinValue and an
    /// unset maximumLines holds 0, never null.
    /// </summary>
    public class C8yLogfileRequestDeviceOperation
    {
        public DateTime dateFrom { get; set; }
        public DateTime dateTo { get; set; }
        public string logFile { get; set; }
        public string searchText { get; set; }
        public int maximumLines { get; set; }
    }

    public class DeviceOperation
    {
        public string deviceId { get; set; }
        public string description { get; set; }
        public C8yLogfileRequestDeviceOperation c8y_LogfileRequest { get; set; }
    }
    public class C8yLogfileRequestOperationSuccessfulStatus
    {
        public string logFile { get; set; }
        public string file { get; set; }
    }
    /// <summary>
    /// Adds dateFrom and dateTo as strings, not DateTime, so their text format is whatever the code
    /// filling them writes.
    /// </summary>
    public class C8yLogfileRequestAgentOperationSuccessfulStatus : C8yLogfileRequestOperationSuccessfulStatus
    {
        public string dateFrom { get; set; }
        public string dateTo { get; set; }
    }
   
    public class C8yCommand
    {
        public string result { get; set; }
    }

    /// <summary>
    /// A status update that can carry a log-file result and a command result next to the status
    /// string.
    /// </summary>
    public class OperationSuccessfulStatus
    {
        public string status { get; set; }
        public C8yLogfileRequestOperationSuccessfulStatus c8y_LogfileRequest { get; set; }
        public C8yCommand c8y_Command { get; set; }
    }
    public class C8yConfiguration
    {
        public string config { get; set; }
    }

    /// <summary>
    /// Input to PendingSMConfigOperationProcessor.Process: c8y_Configuration.config holds
    /// newline-separated name=value lines, and the first entry of deviceExternalIDs must contain an
    /// underscore.
    /// </summary>
    public class SMConfigOperation
    {
        public DateTime creationTime { get; set; }
        public DeviceExternalIDs deviceExternalIDs { get; set; }
        public string deviceId { get; set; }
        public string deviceName { get; set; }
        public string self { get; set; }
        public string id { get; set; }
        public string status { get; set; }
        public C8yConfiguration c8y_Configuration { get; set; }
        public string description { get; set; }
    }
    public class SMConfigOperations
    {
        public string next { get; set; }
        public string self { get; set; }
        public List<SMConfigOperation> operations { get; set; }
        public ConfigStatistics statistics { get; set; }
    }
}
