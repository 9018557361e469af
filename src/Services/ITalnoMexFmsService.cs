namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Inter-Company FMS service: pushes inter-company orders to the remote FMS
/// server and queries the remote server's depot list.
/// </summary>
public interface ITalnoMexFmsService
{
    /// <summary>
    /// Order and depot are passed as object, so the implementation decides which shapes it accepts.
    /// </summary>
    Task<JalroDexPushResult> PushInterCompanyOrderAsync(object order, object depot);

    /// <summary>
    /// Cancels a previously pushed inter-company order on the remote FMS server.
    /// Returns true when the remote server acknowledged the cancel.
    /// </summary>
    Task<bool> CancelInterCompanyOrderAsync(int localOrderNo, string? remoteOrderNo, object depot);

    /// <summary>
    /// Registers a vehicle on the remote FMS server for the given depot.
    /// </summary>
    Task<JalroDexPushResult> RegisterVehicleAsync(JalroDexVehicleRegistrationDto vehicle, object depot);

    /// <summary>
    /// Reads the depot list from the remote server of the depot passed in.
    /// </summary>
    Task<List<JalroDexRemoteDepotDto>> GetRemoteDepotsAsync(object depot);

    // ─── Local SOS (inter-company) FMS push / cancel ─────────────────────────
    Task<(bool success, string? apiRef, string? errorMessage)> PushFmsFuelSystemOrderAsync(
        System.Data.IDbConnection connection, int orderNo, string horseRegNo, string subCode,
        DateTime orderDate, decimal orderLiter, object depot);
    /// <summary>
    /// Cancel takes a nullable FMS order number, so an order whose push returned none can still be
    /// cancelled.
    /// </summary>
    Task<(bool Success, string ErrorMessage)> CancelFmsFuelSystemOrderAsync(
        System.Data.IDbConnection connection, int orderNo, string horseRegNo, string subCode,
        string? fmsOrderNo, object depot);

    // ─── TFfL SOS (inter-company) push / cancel ─────
    Task<(bool Ok, string Message, string? RefNo, string RequestXml)> PushTfflOrderAsync(
        System.Data.IDbConnection connection, int orderNo, string horseRegNo,
        decimal orderLiter, object depot);
    /// <summary>
    /// Needs the reference returned by PushTfflOrderAsync.
    /// </summary>
    Task<(bool Ok, string Message)> CancelTfflOrderAsync(
        System.Data.IDbConnection connection, int orderNo, string tfflRef, object depot);

    // ─── MelneZo SOS (inter-company) push / cancel ─────
    Task<(bool Success, string ReferenceNo, string RequestBody, string ResponseBody)> PushMelnezoOrderAsync(
        System.Data.IDbConnection connection,
        int orderNo,
        string horseRegNo,
        string? driverName,
        DateTime orderDate,
        decimal orderLiter,
        object depot);
    /// <summary>
    /// Takes the same order fields as the push, instead of a remote reference.
    /// </summary>
    Task<(bool Ok, string Note)> CancelMelnezoOrderAsync(
        System.Data.IDbConnection connection,
        int orderNo,
        string horseRegNo,
        string? driverName,
        DateTime orderDate,
        decimal orderLiter,
        object depot);
}
