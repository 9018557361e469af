/*
 * Declares calls to the TFN REST API for tokens, orders, transactions, drivers, vehicles, virtual
 * cards and sub-account balance. Credentials travel with every call: each method receives
 * environment, username and password, and every method except GetAccessTokenAsync also requires
 * customerNumber. Orders are addressed by a string orderNumber. GetOrderAsync,
 * GetOrderDetailsAsync and GetSubAccountBalanceAsync default apiVersion to "3".
 */
namespace Talnomex.Dashboard.Backend.Services;

/// <summary>Wrapper around the TFN REST API.</summary>
public interface ITfnService
{
    /// <summary>
    /// customerNumber is optional only here; every other method makes it a required argument.
    /// </summary>
    Task<TfnTokenResponse> GetAccessTokenAsync(string environment, string username, string password, string? customerNumber = null);
    /// <summary>
    /// Create takes no orderNumber argument. Update and delete both need the orderNumber, and
    /// update also resends the full order object.
    /// </summary>
    Task<TfnPushOrderResult> CreateOrderAsync(string environment, string username, string password, string customerNumber, TfnOrderSerializable order);
    Task<TfnPushOrderResult> UpdateOrderAsync(string environment, string username, string password, string customerNumber, string orderNumber, TfnOrderSerializable order);
    Task<TfnPushOrderResult> DeleteOrderAsync(string environment, string username, string password, string customerNumber, string orderNumber);
    /// <summary>
    /// Both order reads return nullable results. GetOrderAsync returns the serializable order
    /// shape, while GetOrderDetailsAsync returns a separate result type.
    /// </summary>
    Task<TfnOrderSerializable?> GetOrderAsync(string environment, string username, string password, string customerNumber, string orderNumber, string apiVersion = "3");
    Task<TfnGetOrderResult?> GetOrderDetailsAsync(string environment, string username, string password, string customerNumber, string orderNumber, string apiVersion = "3");
    Task<TfnTransactionDetailsDto?> GetTransactionByIdAsync(string environment, string username, string password, string customerNumber, string transactionId);
    Task<List<TfnDepotDto>> GetDepotsAsync(string environment, string username, string password, string customerNumber);
    Task<List<TfnDriverDto>> GetDriversAsync(string environment, string username, string password, string customerNumber);
    /// <summary>
    /// Adds a driver to the TFN account.
    /// </summary>
    Task<TfnDriverDto?> AddDriverAsync(string environment, string username, string password,
        string customerNumber, string name, string surname, string cellphone);
    Task<List<TfnVehicleDto>> GetVehiclesAsync(string environment, string username, string password, string customerNumber);
    /// <summary>
    /// Adding a vehicle defaults tankSize to 500 and fleetNumber to null. Updating makes tankSize
    /// required and also accepts status and externalNumber.
    /// </summary>
    Task<bool> AddVehicleAsync(string environment, string username, string password, string customerNumber, string registration, string? fleetNumber = null, int tankSize = 500);
    Task<bool> UpdateVehicleAsync(string environment, string username, string password, string customerNumber, string registration, int tankSize, int status = 4, string? fleetNumber = null, string? externalNumber = null);
    /// <summary>
    /// The four reads keyed by capturedDateAfter differ in shape. This one returns a nullable
    /// string and FetchTransactionsAsync returns a list. The two tuple variants add Success,
    /// HttpStatusCode, ErrorMessage and RawPayload alongside the list. Only
    /// GetTransactionsWithUtilisedOrdersDetailsAsync accepts an upper capturedDateUntil bound.
    /// </summary>
    Task<string?> GetTransactionsAsync(string environment, string username, string password, string customerNumber, DateTime capturedDateAfter);

    /// <summary>
    /// Fetch transactions from TFN API and return as List.
    /// </summary>
    Task<List<TfnTransactionDetailsDto>> FetchTransactionsAsync(string environment, string username, string password, string customerNumber, DateTime capturedDateAfter);

    /// <summary>
    /// Get transactions with their associated utilised order details.
    /// </summary>
    Task<(bool Success, int HttpStatusCode, string ErrorMessage, string RawPayload, List<TfnTransactionDetailsDto> Transactions)> GetTransactionsWithUtilisedOrdersDetailsAsync(string environment, string username, string password, string customerNumber, DateTime capturedDateAfter, DateTime? capturedDateUntil = null);

    /// <summary>
    /// Fetches transactions captured after a date together with their details.
    /// </summary>
    Task<(bool Success, int HttpStatusCode, string ErrorMessage, string RawPayload, List<TfnTransactionDetailsDto> Transactions)> FetchTransactionsDetailsAsync(string environment, string username, string password, string customerNumber, DateTime capturedDateAfter);

    /// <summary>Returns the virtual fuel-card number assigned to a specific vehicle registration.</summary>
    Task<string?> GetVirtualCardNumberAsync(string environment, string username, string password, string customerNumber, string vehicleRegistration);

    /// <summary>
    /// Returns the sub-account balance.
    /// </summary>
    Task<TfnSubAccountBalanceResult?> GetSubAccountBalanceAsync(string environment, string username, string password, string customerNumber, string apiVersion = "3");
}
