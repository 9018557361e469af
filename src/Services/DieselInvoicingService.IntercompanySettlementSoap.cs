/*
 * Settles a diesel order across companies in a fixed order. It posts a supplier payment through
 * the SOAP service, then creates an external customer invoice, then records a row in
 * tblOrderPostsOut, and last emails a completion notice. The row is written on the caller's
 * connection and transaction when they are given. A failing email still returns success, while any
 * earlier failure returns a failure result.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using Dapper;
using MySqlConnector;
using QuestPDF.Fluent;
using Talnomex.Dashboard.Backend;
using Talnomex.Dashboard.Backend.Dto.Diesel;
using Talnomex.Dashboard.Backend.Services;
using System.Data;
using Galvavia.Auth;
using Galvavia.System;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        public async Task<InvoicingOperationResult> CompleteIntercompanySettlementAndEmailAsync(
            int orderNo,
            string remoteInvoiceNo,
            decimal litres,
            decimal amount,
            decimal unitPrice,
            string supplierCode = null,
            string targetSubCode = null,
            string user = "SUPPORT",
            IDbConnection externalConn = null,
            IDbTransaction externalTran = null,
            int? odoReading = null,
            string docketNo = null,
            string slipPath = null,
            DateTime? supplierOrderDate = null,
            DateTime? supplierInvoiceDate = null,
            string driverNumber = null)
        {
            // Zero or negative order numbers are rejected before any remote call or database
            // write.
            if (orderNo <= 0)
                return InvoicingOperationResult.FailureResult("Invalid order number.");

            try
            {
                var ice = new ICASubConSoapClient(ICASubConSoapClient.EndpointConfiguration.ICASubConSoap);
                // The payment is posted first. If it throws, the outer catch returns a failure, so
                // no invoice is created and no row is inserted.
                await ice.PostSupplierPaymentAsync(remoteInvoiceNo, amount);

                var ica = new ICASubConSoapClient(ICASubConSoapClient.EndpointConfiguration.ICASubConSoap);
                // A null supplier code is sent as an empty string. The returned invoice text
                // becomes the message of the normal success result.
                string extInvoice = await ica.NewCustomerInvoiceEXTAsync(
                    supplierCode ?? "", "DIESEL_DELIVERY", litres, unitPrice);

                const string sql = @"
            INSERT INTO tblOrderPostsOut (PostTime, OrderNo, Litres, Price, Pos) 
            VALUES (NOW(), @OrderNo, @Litres, @Price, @Pos)";

                // The caller's connection is preferred so the insert can take part in their
                // transaction. The cast requires it to be a MySqlConnection.
                var connToUse = externalConn ?? _conn;
                using var cmd = new MySqlCommand(sql, (MySqlConnection)connToUse);
                if (externalTran != null) cmd.Transaction = (MySqlTransaction?)externalTran;

                cmd.Parameters.AddWithValue("@OrderNo", orderNo);
                // Litres are stored to 2 decimals and price to 6, so 123.456 litres is stored as
                // 123.46.
                cmd.Parameters.AddWithValue("@Litres", Math.Round(litres, 2));
                cmd.Parameters.AddWithValue("@Price", Math.Round(unitPrice, 6));
                cmd.Parameters.AddWithValue("@Pos", "1");


                await cmd.ExecuteNonQueryAsync();


                // The email has its own try because the row is already written by this point, so
                // an email failure yields success with a different message.
                try
                {
                    string subConName = "";

                    await SendCompletionEmailAsync(orderNo, subConName,litres, amount, docketNo, supplierOrderDate, supplierInvoiceDate, slipPath);
                }
                catch (Exception)
                {
                    return InvoicingOperationResult.SuccessResult("total successfull but the confirmation email faild.");

                }





                return InvoicingOperationResult.SuccessResult(extInvoice);
            }
            catch (Exception ex)
            {
                return InvoicingOperationResult.FailureResult(ex.Message);
            }
        }

    }
}
