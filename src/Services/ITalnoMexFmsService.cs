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
    Task<(bool Success, string? FmsOrderNo, string Error)> PushFmsFuelSystemOrderAsync(
        System.Data.IDbConnection connection, int orderNo, string horseRegNo, string subCode,
        DateTime orderDate, decimal orderLiter, object depot);
    /// <summary>
    /// Cancel takes a nullable FMS order number, so an order whose push returned none can still be
    /// cancelled.
    /// </summary>
    Task<(bool Success, string Error)> CancelFmsFuelSystemOrderAsync(
        System.Data.IDbConnection connection, int orderNo, string horseRegNo, string subCode,
        string? fmsOrderNo, object depot);

    // ─── TFfL SOS (inter-company) push / cancel ─────
    Task<(bool Success, string? TfflRef, string? ErrorMessage, string? RawJson)> PushTfflOrderAsync(
        System.Data.IDbConnection connection, int orderNo, string horseRegNo,
        decimal orderLiter, object depot);
    /// <summary>
    /// Needs the reference returned by PushTfflOrderAsync.
    /// </summary>
    Task<(bool Success, string Error)> CancelTfflOrderAsync(
        System.Data.IDbConnection connection, int orderNo, string tfflRef, object depot);

    // ─── MelneZo SOS (inter-company) push / cancel ─────
    Task<(bool Success, string? MelnezoRef, string Error, string RawJson)> PushMelnezoOrderAsync(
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
    Task<(bool Success, string Error)> CancelMelnezoOrderAsync(
        System.Data.IDbConnection connection,
        int orderNo,
        string horseRegNo,
        string? driverName,
        DateTime orderDate,
        decimal orderLiter,
        object depot);
}
