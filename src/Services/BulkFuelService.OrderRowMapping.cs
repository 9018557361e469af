/*
 * Turns one dynamic database row into a BulkFuelOrderDto, so callers get flags as booleans, dates
 * and time as strings, and text and amounts with defaults in place of nulls.
 */
using Dapper;
using MySqlConnector;
using Microsoft.Data.SqlClient;
namespace Talnomex.Dashboard.Backend.Services;

//================
//BULK FUEl SERVICE



public partial class BulkFuelService : IBulkFuelService
{
    private static BulkFuelOrderDto MapOrderRow(dynamic r)
    {
        // A flag is true only when its trimmed value equals "Y" in any letter case, so " y " gives
        // true. A null becomes "N", and any other value such as "1" gives false.
        bool delivered  = Convert.ToString(r.DeliveredFlag ?? "N")?.Trim() .Equals("Y", StringComparison.OrdinalIgnoreCase) == true;
        bool invoiced   = Convert.ToString(r.InvoicedFlag  ?? "N")?.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) == true;
        bool canceled   = Convert.ToString(r.CanceledFlag ?? "N")?.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) == true;

        string? orderDate   = FormatDateDynamic(r.OrderDate);
        // If the requested delivery date formats to null, it falls back to the order date, so a
        // row with only an order date shows that date for both.
        string? reqDate     = FormatDateDynamic(r.RequestedDeliveryDate) ?? orderDate;
        string? deliveredDt = FormatDateDynamic(r.DeliveredDate);
        string? invoiceDt   = FormatDateDynamic(r.InvoiceDate);
        string? cancelDt    = FormatDateDynamic(r.CancelDate);

        string? orderTime = null;
        if (r.OrderTime != null)
        {
            // A TimeSpan keeps only its hours, minutes and seconds, so 1:05:09 becomes "01:05:09"
            // and any whole days are dropped. Values of any other type are passed through
            // Convert.ToString.
            if (r.OrderTime is TimeSpan ts) orderTime = ts.ToString("hh\\:mm\\:ss");
            else orderTime = Convert.ToString(r.OrderTime);
        }

        // Null text columns become trimmed empty strings, a null prefix becomes "B", and null
        // depot codes and amounts become zero. The DTO therefore never receives null for these
        // fields.
        return new BulkFuelOrderDto
        {
            BulkOrderNo     = Convert.ToInt32(r.BulkOrderNo),
            BulkPrefix      = Convert.ToString(r.BulkPrefix ?? "B")?.Trim() ?? "B",
            DepotCode       = Convert.ToInt32(r.DepotCode ?? 0),
            DepotName       = Convert.ToString(r.DepotName ?? "")?.Trim() ?? "",
            SupplierCode    = Convert.ToString(r.SupplierCode ?? "")?.Trim() ?? "",
            SupplierName    = Convert.ToString(r.SupplierName ?? "")?.Trim() ?? "",
            OrderDate       = orderDate,
            OrderTime       = orderTime,
            OrderUser       = Convert.ToString(r.OrderUser ?? "")?.Trim() ?? "",
            RequestedDeliveryDate = reqDate,
            OrderLiters     = Convert.ToDecimal(r.OrderLiters ?? 0m),
            OrderPrice      = Convert.ToDecimal(r.OrderPrice ?? 0m),
            OrderAmount     = Convert.ToDecimal(r.OrderAmount ?? 0m),
            Delivered       = delivered,
            DeliveredDate   = deliveredDt,
            DeliveredUser   = Convert.ToString(r.DeliveredUser ?? "")?.Trim() ?? "",
            DeliveryNumber  = Convert.ToString(r.DeliveryNumber ?? "")?.Trim() ?? "",
            TotalLitersDelivered = Convert.ToDecimal(r.TotalLitersDelivered ?? 0m),
            DeliveredPrice = Convert.ToDecimal(r.DeliveredPrice ?? 0m),
            DeliveredAmount = Convert.ToDecimal(r.DeliveredAmount ?? 0m),
            Invoiced = invoiced,
            InvoiceDate = invoiceDt,
            InvoiceNumber = Convert.ToString(r.InvoiceNumber ?? "")?.Trim() ?? "",
            InvoiceUser = Convert.ToString(r.InvoiceUser ?? "")?.Trim() ?? "",
            TotalLitersInvoiced = Convert.ToDecimal(r.TotalLitersInvoiced ?? 0m),
            InvoicePrice = Convert.ToDecimal(r.InvoicePrice ?? 0m),
            InvoiceAmount = Convert.ToDecimal(r.InvoiceAmount ?? 0m),
            Canceled = canceled,
            CancelDate = cancelDt,
            CancelUser = Convert.ToString(r.CancelUser ?? "")?.Trim() ?? "",
            CancelReason = Convert.ToString(r.CancelReason ?? "")?.Trim() ?? "",
            Remarks = Convert.ToString(r.Remarks ?? "")?.Trim() ?? ""
        };
    }
}
