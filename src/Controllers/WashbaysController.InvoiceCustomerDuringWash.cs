/*
 * Invoices a wash-bay order's customer. The endpoint reads the order and decides from its service
 * type and the request's credit-account flag whether an account or admin charge applies. It prices
 * that charge from OpCodes by vehicle class and, when it applies, writes a service order with one
 * service line. It then writes a numbered job card for every order it finds and links that card
 * back to the wash order. A job line, a payment and closing the card follow as the branches allow.
 * All steps are separate Dapper statements on one SqlConnection, and later steps use the keys
 * returned by earlier ones.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;
using MySqlConnector;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        // =====================================================================
        // NEW ENDPOINT: Invoice Customer During Wash
        // =====================================================================
        [HttpPost("InvoiceCustomer")]
        public async Task<IActionResult> InvoiceCustomerDuringWash([FromQuery] int orderNo, [FromBody] InvoiceCustomerRequest request)
        {
            using IDbConnection connection = new SqlConnection(HttpContext.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>().GetConnectionString("TundraUrban"));

            // ── 1. Get order metadata to determine service type and vehicle class ──
            var orderInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT ServTypeOrg, WashServ, trailer, trace, Wlocation, REPLACE(RegNo, '&', '') as RegNo
                FROM [Tundra_Urban].[dbo].[XG_RVAS_NoWashOrders]
                WHERE OrderNo = @OrderNo
            ", new { OrderNo = orderNo });

            // A missing order returns 404 with isOk false before any row is written.
            if (orderInfo == null)
                return NotFound(new { isOk = false, message = "Order not found" });

            // Null columns fall back to defaults: no service type is treated as "Cash", no vehicle
            // class as an empty string, and trailer and trace as 0.
            string servType = orderInfo.ServTypeOrg?.ToString() ?? "Cash";
            string vehicleClass = orderInfo.WashServ?.ToString() ?? "";
            int trailer = Convert.ToInt32(orderInfo.trailer ?? 0);
            int trace = Convert.ToInt32(orderInfo.trace ?? 0);

            // ── 2. Calculate service charge based on actual pricing ──
            decimal serviceCharge = 0;
            // These stay 0 unless a branch below marks the order chargeable, so the job card's
            // overallcost and any payment amount are then 0.
            decimal serviceRate = 0;
            decimal serviceQty = 1; // Base quantity is always 1 for service charges
            bool isChargeable = false;

            // The flag works in opposite directions. A Credit order is charged when
            // creditAccountYes is false, and any other type (Cash, Cheque and so on) is charged
            // when it is true.
            if (servType == "Credit")
            {
                // For credit customers: charge "Credit Account Charge" only if they opted out
                if (!request.creditAccountYes)
                {
                    isChargeable = true;
                    // The vehicle picks the Price column of the OpCodes row. For example, trace 1
                    // reads Price4, and class "2" without trace reads Price2.
                    int priceRateCol = GetPriceRateColumn(vehicleClass, trailer, trace);
                    serviceRate = await GetCreditChargePrice(connection, priceRateCol);
                    serviceCharge = serviceRate;
                }
            }
            else
            {
                // For non-credit customers: "Credit Admin Charge" applies only if they opted into Credit SAtar
                if (request.creditAccountYes)
                {
                    isChargeable = true;
                    int priceRateCol = GetPriceRateColumn(vehicleClass, trailer, trace);
                    serviceRate = await GetAdminChargePrice(connection, priceRateCol);
                    serviceCharge = serviceRate;
                }
            }

            // ── 3. Create service order ──
            string serviceOrderNo = null;
            // serviceDesc is used only for the job line of non-Cash orders; the service order and
            // its line carry "Account Charge".
            string serviceDesc = servType == "Credit" ? "Credit Account Charge" : "Credit Admin Charge";

            // serviceCharge is set only inside the chargeable branches, so this test matches
            // isChargeable alone. A chargeable order whose looked-up price is 0 still gets a
            // service order.
            if (isChargeable || serviceCharge > 0)
            {
                // orderno 0 is sent, but the number used afterwards is the identity value returned
                // by CreateServiceOrder. The ready time is set two hours from now.
                service serviceOrder = new service
                {
                    orderno = 0,
                    workshop = orderInfo.Wlocation ?? "SHADDAI UNION",
                    fixrejobno = $"CST-{orderNo}",
                    description = "Account Charge",
                    regno = orderInfo.RegNo ?? "",
                    servtype = servType == "Credit" ? "Credit" : "Cash",
                    vehicleclass = vehicleClass == "" ? "1" : vehicleClass,
                    modtype = "",
                    taxcode = 1,
                    taxrate = 16,
                    inputby = request.userId.ToString(),
                    forcurrency = "KES",
                    jobtype = 0,
                    quoted = 1,
                    trailer = trailer,
                    trace = trace,
                    readytime = DateTime.Now.AddHours(2).ToString("yyyy-MM-dd HH:mm:ss"),
                };

                // serviceOrderNo must exist before the service line and the later job line and
                // payment, which all reference it.
                serviceOrderNo = await CreateServiceOrder(connection, serviceOrder);

                // Operation 107 goes on Credit orders and 108 on all others. The tax code is 1 and
                // the quantity 1, so the line total equals serviceRate.
                await CreateServiceOrderLine(
                    connection,
                    serviceOrderNo,
                    servType == "Credit" ? 107 : 108,
                    "Account Charge",
                    serviceQty,
                    serviceRate,
                    1,
                    request.userId.ToString(),
                    servType == "Credit",
                    serviceOrder.regno
                );
            }

            // ── 4. Create job card and pay immediately ──
            // Determine job number type
            int jobNoType = servType == "Cash" ? 2 : 1; // Cash=2, Cheque=4, LPO=1, LSO=3
            // Any type other than Cash and Cheque, including Credit, keeps number type 1.
            if (servType == "Cheque")
                jobNoType = 4;

            // Create job card
            string jobCardNo = jobNoType == 1 ? "0" : $"RCPT-{orderNo}";
            // Opting out overrides the type chosen above, so only opted-in Cash or Cheque orders
            // keep number type 2 or 4. For example, a Cash order with the flag false becomes type
            // 1 with placeholder "0".
            if (!request.creditAccountYes)
            {
                jobCardNo = "0";
                jobNoType = 1;
            }

            // The card is created with status 4; the cash and credit opt-out paths later move it
            // to status 5. The mobile field records the credit-account choice as "YES" or "NO".
            job jobCard = new job
            {
                jobno = jobCardNo,
                jobnotype = jobNoType,
                orderno = null,
                issueno = null,
                regno = orderInfo.RegNo ?? "",
                workshop = orderInfo.Wlocation ?? "SHADDAI UNION",
                vehicleclass = vehicleClass == "" ? "1" : vehicleClass,
                servtype = servType == "Credit" ? "Credit" : "Cash",
                inputby = request.userId.ToString(),
                jobdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                forcurrency = "KES",
                forexrate = 1,
                overallcost = isChargeable ? serviceCharge : 0,
                discount = 0,
                jobstatus = 4,
                jobtype = 1,
                mileageday = "",
                opordno = "",
                remarks = $"Invoiced from wash bay - Order #{orderNo}",
                payby = request.paymentMethod ?? "Cash",
                mobile = request.creditAccountYes ? "YES" : "NO",
                quoted = 1,
                location = orderInfo.Wlocation ?? "SHADDAI UNION",
                RcptNo = request.receiptNumber ?? "",
                code = request.code.ToString(),
                driverscontact = request.driversContect.ToString(),
            };

            // CreateJobCard numbers the card, so the returned value (not jobCardNo) is what the
            // wash order, job line and payment must use.
            string createdJobCardNo = await CreateJobCard(connection, jobCard);

            // Update the XG_RVAS_NoWashOrders to link to the job card
            await connection.ExecuteAsync(@"
                UPDATE [Tundra_Urban].[dbo].[XG_RVAS_NoWashOrders] 
                SET Jobcardno = @JCNo, JobcardIssueNo = @IssueNo, GateCode = @Code
                WHERE OrderNo = @OrderNo
            ", new { JCNo = createdJobCardNo, IssueNo = "0", Code = request.code.ToString(), OrderNo = orderNo });

            // If chargeable, create job card line for the service charge
            if (isChargeable || serviceCharge > 0)
            {
                // Costgroup and vehgroup come from the request rather than from truckinfo, so
                // priceRate and its vehClass must be present on chargeable orders or this throws.
                // The job line always uses operation 108, even when the service line used 107.
                jobCardLine jobLine = new jobCardLine
                {
                    jobno = createdJobCardNo,
                    issueno = "0",
                    orderno = serviceOrderNo,
                    dinoraveno = -1,
                    raveissueno = -1,
                    opno = 108,
                    description = servType == "Cash" ? "Credit Account Charge" : serviceDesc,
                    qty = serviceQty,
                    unitprice = serviceRate,
                    taxcode = 1,
                    transdate = DateTime.Now.ToString("yyyy-MM-dd"),
                    remarks = "Invoiced from wash bay",
                    repster = request.userId.ToString(),
                    repsterdesc = "",
                    costgroup = request.priceRate.vehClass.costGroup,
                    jobcategory = 1,
                    vehgroup = request.priceRate.vehClass.vehGroup,
                    issuedqty = 0,
                    retqty = 0,
                    rvdunchdqty = 0,
                    rvdqty = 0,
                    rvdunissdqty = 0,
                    taxrate = 16,
                    retardremarks = ""
                };

                // The job line ties the card to the service order through orderno, with issue "0"
                // matching the issue number written to the wash order.
                await CreateJobCardLine(connection, jobLine);
            }

            // Create payment if there's a charge
            if ((isChargeable || serviceCharge > 0) && request.paymentMethod != null)
            {
                // This branch needs a payment method; a chargeable order sent without one gets its
                // job card and lines but no payment row.
                Payment payment = new Payment
                {
                    Id = 0,
                    JobCardNo = createdJobCardNo,
                    UserId = request.userId,
                    PaymentMethod = request.paymentMethod,
                    Amount = serviceCharge,
                    ReceiptNumber = request.receiptNumber,
                    IsService = true,
                    ServiceCharge = serviceCharge,
                    ServiceOrderNo = serviceOrderNo,
                    IsClosed = false,
                    LSONo = "0"
                };

                // Only a Credit order whose customer opted out is closed here. A non-credit order
                // that opted in keeps the card open at status 4 after payment.
                await InsertPayment(connection, payment);

                // If credit customer opted out, close the job card immediately
                if (servType == "Credit" && !request.creditAccountYes)
                {
                    // The update filters on both jobno and jobnotype because numbers are allocated
                    // per type and can repeat across types.
                    await connection.ExecuteAsync(
                        "UPDATE job SET jobstatus = 5 WHERE jobno = @JobNo AND jobnotype = @JobNoType",
                        new { JobNo = createdJobCardNo, JobNoType = jobCard.jobnotype }
                    );
                }
            }
            else if (servType == "Cash" && request.paymentMethod != null)
            {
                // Cash customer always pays full amount in cash
                Payment payment = new Payment
                {
                    Id = 0,
                    JobCardNo = createdJobCardNo,
                    UserId = request.userId,
                    PaymentMethod = request.paymentMethod,
                    Amount = serviceCharge,
                    ReceiptNumber = request.receiptNumber,
                    IsService = true,
                    ServiceCharge = serviceCharge,
                    ServiceOrderNo = serviceOrderNo,
                    IsClosed = false,
                    LSONo = "0"
                };

                // Reaching this branch means the order was not chargeable, so the recorded amount
                // and service charge are 0 and serviceOrderNo is null.
                await InsertPayment(connection, payment);

                // Close the job card immediately for cash payments
                await connection.ExecuteAsync(
                    "UPDATE job SET jobstatus = 5 WHERE jobno = @JobNo AND jobnotype = @JobNoType",
                    new { JobNo = createdJobCardNo, JobNoType = jobCard.jobnotype }
                );
            }

            // The response reports the numbered job card and, when no charge applied, a null
            // service order number with a charge of 0.
            return Ok(new
            {
                isOk = true,
                message = "Customer invoiced and payment processed successfully",
                data = new
                {
                    jobCardNo = createdJobCardNo,
                    serviceOrderNo = serviceOrderNo,
                    serviceCharge = serviceCharge,
                    servType = servType,
                    isChargeable = isChargeable,
                    closedImmediately = true
                }
            });
        }

        // =====================================================================
        // PRIVATE HELPER METHODS
        // =====================================================================

        private static async Task<(string FleetNo, int VehType, int CostGroup, int VehGroup)> GetTruckInfoDetailsAsync(IDbConnection connection, string regNo)
        {
            // A blank registration skips the query and returns the same empty tuple as a missing
            // truck.
            if (string.IsNullOrWhiteSpace(regNo))
                return ("", 0, 0, 0);

            // Any query or conversion error is swallowed, so callers see the empty tuple instead
            // of an exception.
            try
            {
                // The match trims and upper-cases both sides, so " kcx 123a" finds "KCX 123A", and
                // the COALESCE calls turn null columns into empty text or 0.
                var truck = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        COALESCE(fleetno, '') AS FleetNo,
                        COALESCE(vehtypes, 0) AS VehTypes,
                        COALESCE(costgroup, 0) AS CostGroup,
                        COALESCE(vehgroup, 0) AS VehGroup
                    FROM truckinfo 
                    WHERE UPPER(TRIM(registrationo)) = UPPER(TRIM(@RegNo)) 
                    LIMIT 1;", new { RegNo = regNo });

                if (truck != null)
                {
                    // Each field is converted again with a default, and the fleet number is
                    // trimmed a second time after the query.
                    return (
                        Convert.ToString(truck.FleetNo ?? "").Trim(),
                        Convert.ToInt32(truck.VehTypes ?? 0),
                        Convert.ToInt32(truck.CostGroup ?? 0),
                        Convert.ToInt32(truck.VehGroup ?? 0)
                    );
                }
            }
            catch
            {
            }

            // Reached both when no truck matched and after a caught error.
            return ("", 0, 0, 0);
        }

        private async Task<string> CreateServiceOrder(IDbConnection connection, service order)
        {
            // The insert and SCOPE_IDENTITY run in one batch, so the identity returned is the one
            // created by this insert, converted to text for use as the order number.
            string sql = @"INSERT INTO service (orderno, workshop, fixrejobno, description, regno, servtype, vehicleclass, modtype, 
                    taxcode, taxrate, inputby, forcurrency, jobtype, quoted, trailer, trace, readytime)
                   VALUES (@orderno, @workshop, @fixrejobno, @description, @regno, @servtype, @vehicleclass, @modtype, 
                    @taxcode, @taxrate, @inputby, @forcurrency, @jobtype, @quoted, @trailer, @trace, @readytime);
                    SELECT CAST(SCOPE_IDENTITY() AS VARCHAR(20))";

            // QuerySingleAsync expects exactly one row from the trailing SELECT.
            return await connection.QuerySingleAsync<string>(sql, order);
        }

        private async Task CreateServiceOrderLine(IDbConnection connection, string serviceOrderNo, int operationNo, string description, decimal qty, decimal unitPrice, int taxCode, string repster, bool isCredit, string regNo)
        {
            // Operation numbers: 107 = Cash Admin Charge, 108 = Credit Admin Charge
            string sql = @"INSERT INTO serviceline (orderno, opno, description,qty, unitprice, repster, taxcode, costgroup, taxrate)
                        VALUES (@Ono, @Opno, @Desc, @Qty, @Unitprice, @Repster, @Taxcode,
                        (select top 1 costgroup from truckinfo where registrationo = @REG),
                        @TaxRate)";

            // Tax rate 16 is fixed here, matching the rate written on the service order. Costgroup
            // comes from an exact registration match and stays null when no truck row matches.
            await connection.ExecuteAsync(sql, new
            {
                Ono = serviceOrderNo,
                Opno = operationNo,
                Desc = description,
                Qty = qty,
                Unitprice = unitPrice,
                Repster = repster,
                Taxcode = taxCode,
                REG = regNo,
                TaxRate = 16
            });
        }

        /// <summary>
        /// The method mutates the job passed in by writing the allocated number into its jobno,
        /// then returns that same value.
        /// </summary>
        private async Task<string> CreateJobCard(IDbConnection connection, job jobCardData)
        {
            // Calculate the next job number based on the jobnotype; an LPO job (type 1) keeps a given
            // number and is numbered only when it comes with the placeholder "0"
            if (jobCardData.jobnotype != 1 || jobCardData.jobno == "0")
            {
                // Numbers are the highest numeric jobno of the same type plus one, and 1 when the
                // type has no rows. For example, if type 2 already holds 41, the new card gets
                // "42". Any "RCPT-" value set by the caller for type 2 or 4 is replaced.
                string calcSql = @"SELECT ISNULL(MAX(CAST(jobno AS INT)), 0) + 1 FROM job WHERE jobnotype = @jobnotype;";
                var nextNo = await connection.ExecuteScalarAsync<int>(calcSql, new { jobnotype = jobCardData.jobnotype });
                jobCardData.jobno = nextNo.ToString();
            }

            string insertSql = @"
                INSERT INTO job (
                    jobno, jobnotype, orderno, issueno, regno, workshop, vehicleclass, servtype,
                    inputby, jobdate, forcurrency, forexrate, overallcost, discount, jobstatus,
                    jobtype, mileageday, opordno, remarks, payby, mobile, quoted, location,
                    RcptNo, code, driverscontact
                )
                VALUES (
                    @jobno, @jobnotype, @orderno, @issueno, @regno, @workshop, @vehicleclass, @servtype,
                    @inputby, @jobdate, @forcurrency, @forexrate, @overallcost, @discount, @jobstatus,
                    @jobtype, @mileageday, @opordno, @remarks, @payby, @mobile, @quoted, @location,
                    @RcptNo, @code, @driverscontact
                )";

            // Dapper binds each @name to the job property of the same name, so renaming a model
            // property breaks the insert.
            await connection.ExecuteAsync(insertSql, jobCardData);

            return jobCardData.jobno;
        }

        private async Task CreateJobCardLine(IDbConnection connection, jobCardLine jobLine)
        {
            // Column values come straight from the jobCardLine properties, so callers must fill
            // every field, including the zeroed quantity counters.
            string sql = @"
                INSERT INTO jobline (
                    jobno, issueno, orderno, dinoraveno, raveissueno, opno, description, qty, unitprice,
                    taxcode, transdate, remarks, repster, repsterdesc, costgroup, jobcategory, vehgroup,
                    issuedqty, retqty, rvdunchdqty, rvdqty, rvdunissdqty, taxrate, retardremarks
                )
                VALUES (
                    @jobno, @issueno, @orderno, @dinoraveno, @raveissueno, @opno, @description, @qty, @unitprice,
                    @taxcode, @transdate, @remarks, @repster, @repsterdesc, @costgroup, @jobcategory, @vehgroup,
                    @issuedqty, @retqty, @rvdunchdqty, @rvdqty, @rvdunissdqty, @taxrate, @retardremarks
                )";

            await connection.ExecuteAsync(sql, jobLine);
        }

        /// <summary>
        /// Inserts a payment record for the invoice.
        /// </summary>
        private async Task InsertPayment(IDbConnection connection, Payment payment)
        {
            // IsClosed is inserted as given; the callers in this file always pass false, even when
            // they then close the job card.
            string sql = @"
                INSERT INTO payment (
                    jobcardno, userid, paymentmethod, amount, receiptnumber, IsService, servicecharge, serviceorderno, isclosed, LSONo
                )
                VALUES (
                    @JobCardNo, @UserId, @PaymentMethod, @Amount, @ReceiptNumber, @IsService, @ServiceCharge, @ServiceOrderNo, @IsClosed, @LSONo
                )";

            await connection.ExecuteAsync(sql, payment);
        }

        // =====================================================================
        // PARAMETERIZED PRICING METHODS
        // =====================================================================

        /// <summary>Determines the pricing column based on vehicle class.</summary>
        private int GetPriceRateColumn(string vehicleClass, int trailer, int trace)
        {
            // Trace takes priority over class. For example, trace 1 with class "2" still gives 4,
            // and trace 0 with class "5" or "" gives 3.
            return trace == 1 ? 4 : (vehicleClass == "2" ? 2 : 3);
        }

        /// <summary>Gets the Credit Account Charge price (OpNo 107)</summary>
        private async Task<decimal> GetCreditChargePrice(IDbConnection connection, int priceRateColumn)
        {
            // Only the column number is inserted into the SQL text, and GetPriceRateColumn yields
            // only 2, 3 or 4. With no OpNo 107 row, or a null price, Dapper returns 0.
            string sql = @$"SELECT Price{priceRateColumn} 
                           FROM [Tundra_Urban].[dbo].[OpCodes] 
                           WHERE OpNo = 107";
            return await connection.ExecuteScalarAsync<decimal>(sql);
        }

        /// <summary>Gets the Credit Admin Charge price (OpNo 108)</summary>
        private async Task<decimal> GetAdminChargePrice(IDbConnection connection, int priceRateColumn)
        {
            // Same lookup as the credit price but for OpNo 108; the result becomes both the unit
            // rate and the full charge.
            string sql = @$"SELECT Price{priceRateColumn} 
                           FROM [Tundra_Urban].[dbo].[OpCodes] 
                           WHERE OpNo = 108";
            return await connection.ExecuteScalarAsync<decimal>(sql);
        }

        // ===============================================================
        // HELPER: Data Models
        // ===============================================================
        public class InvoiceCustomerRequest
        {
            public int userId { get; set; }                  // User ID who invoiced
            public string paymentMethod { get; set; }        // Cash, Cheque, MPESA, Deposit Slip, Direct Deposit
            public string currencyCode { get; set; }        // KES, USD
            public string receiptNumber { get; set; }        // For cash/cheque
            public PriceRateData priceRate { get; set; }    // Contains vehClass with costGroup, vehGroup
            /// <summary>
            /// The code is stored twice as text: as GateCode on the wash order and as code on the
            /// job card.
            /// </summary>
            public int code { get; set; }                   // Access code
            public int driversContect { get; set; }         // Driver number
            /// <summary>
            /// Besides setting the charge, this flag decides the job number type and whether a
            /// credit order is closed after payment.
            /// </summary>
            public bool creditAccountYes { get; set; }  // beacuse there is account charge or admin charge option which if you check you wont get charged.
            /// <summary>
            /// The endpoint takes the order number from the query string, not from this property.
            /// </summary>
            public int orderNo { get; set; }               // Order number being invoiced
            public DateTime? CInvDate { get; set; }
            public int? CInvPeriod { get; set; }
            public decimal? CInvExcl { get; set; }
            public decimal? CVatPerc { get; set; }
            public decimal? CInvVat { get; set; }
            public decimal? CInvIncl { get; set; }
        }
    }
}
