/*
 * Builds the lookup data for the customer receipt screen over one database connection. It first
 * reads open balances and unallocated balances per account, then non-suspended debtors and
 * suppliers. Each debtor becomes a client entry with suggested diesel and maintenance accounts.
 * Debtors and suppliers are also spread into diesel and maintenance lists, with accounts that have
 * open items sorted first. Bank accounts, periods and the next receipt number load in their own
 * try blocks and fall back to defaults when they fail. Any other exception is logged and answered
 * with status 500.
 */
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System.Data;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CustomerReceiptsController : ControllerBase
    {
        // GET api/customer-receipts/lookups
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // Any failure in the balance, debtor or supplier queries, or in building the lists,
            // ends here and goes to the catch that returns 500.
            try
            {
                // Every query below runs on this one connection, which is disposed when the try
                // block exits. The first query sums open amounts per trimmed account, system type
                // (null counts as 1) and upper-cased transaction type, skipping fully paid rows.
                // It uses BALANCEDUE when that is above 0.005. Otherwise it recomputes the
                // balance, floored at zero. For example, a DI row with no balance due, debit 100,
                // payment 30 and discount 5 yields 65. DraftCount counts rows whose T-prefixed
                // payment, discount or write-off columns are non-zero.
                using var conn = _dbConnectionFactory.CreateConnection();

                // 1. Gather Open Customer Balances per Account grouped by SystemType
                var rawBalances = (await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        TRIM(a.ACCOUNT) AS AccountCode,
                        COALESCE(a.SYSTEMTYPE, 1) AS SystemType,
                        UPPER(TRIM(a.TRANTYPE)) AS TranType,
                        COUNT(*) AS InvCount,
                        SUM(
                            CASE 
                                WHEN a.BALANCEDUE IS NOT NULL AND a.BALANCEDUE > 0.005 THEN a.BALANCEDUE
                                WHEN UPPER(TRIM(a.TRANTYPE)) IN ('DI', 'DD') THEN GREATEST(0, COALESCE(a.DEBITAMOUNT, 0) - COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.PAYAMOUNT, 0) - COALESCE(a.DISCAMOUNT, 0) - COALESCE(a.WRITEOFF, 0) - COALESCE(a.CNAMOUNT, 0))
                                WHEN UPPER(TRIM(a.TRANTYPE)) IN ('CI', 'CD') THEN GREATEST(0, COALESCE(a.CREDITAMOUNT, 0) - COALESCE(a.DEBITAMOUNT, 0) - COALESCE(a.PAYAMOUNT, 0) - COALESCE(a.DISCAMOUNT, 0) - COALESCE(a.WRITEOFF, 0) - COALESCE(a.CNAMOUNT, 0))
                                ELSE 0
                            END
                        ) AS OpenBal,
                        SUM(CASE WHEN COALESCE(a.TPAYAMOUNT, 0) != 0 OR COALESCE(a.TDISCAMOUNT, 0) != 0 OR COALESCE(a.TWRITEOFF, 0) != 0 THEN 1 ELSE 0 END) AS DraftCount
                    FROM audittrans a
                    WHERE a.TRANTYPE IN ('DI', 'DD', 'CI', 'CD')
                      AND COALESCE(a.FULLPAID, 'N') != 'Y'
                    GROUP BY TRIM(a.ACCOUNT), COALESCE(a.SYSTEMTYPE, 1), UPPER(TRIM(a.TRANTYPE));")).ToList();

                // Unallocated amounts net credits against debits across the rows before taking
                // the absolute value, so offsetting rows cancel. The 0.005
                // threshold drops accounts whose balance rounds to zero cents.
                var unallRows = (await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        TRIM(u.ACCOUNT) AS AccountCode,
                        COALESCE(u.SYSTEMTYPE, 1) AS SystemType,
                        ABS(SUM(COALESCE(u.CREDITAMOUNT, 0) - COALESCE(u.DEBITAMOUNT, 0))) AS UnallBal
                    FROM unalltrans u
                    GROUP BY TRIM(u.ACCOUNT), COALESCE(u.SYSTEMTYPE, 1)
                    HAVING UnallBal > 0.005;")).ToList();

                // Folds the unallocated rows into one total per account code, matched
                // case-insensitively, so every system type lands in one figure. The absolute value
                // is taken per system type before this sum. A credit of 100 under type 1 and a net
                // debit of 50 under type 2 therefore give 150, not 50.
                var unallByAcc = unallRows.GroupBy(x => (string)Convert.ToString(x.AccountCode ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Sum(r => (decimal)Convert.ToDecimal(r.UnallBal ?? 0)), StringComparer.OrdinalIgnoreCase);

                // 2. Query Debtors from clients and clients_info
                var rawClients = (await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        TRIM(c.DEB_CODE) AS Code,
                        COALESCE(NULLIF(TRIM(c.DEB_NAME), ''), TRIM(c.DEB_CODE)) AS Name,
                        COALESCE(ci.DEB_TYPE, 0) AS DebType,
                        COALESCE(TRIM(c.MAINTENANCELINKACCOUNT), '') AS MaintLink,
                        COALESCE(TRIM(ci.DEB_CONTACT_PERSON1), '') AS ContactPerson,
                        COALESCE(TRIM(ci.DEB_TEL_NO1), '') AS Telephone,
                        COALESCE(NULLIF(TRIM(ci.DEB_STATEMENT_EMAIL), ''), NULLIF(TRIM(ci.DEB_INVOICE_EMAIL), ''), '') AS Email,
                        COALESCE(c.CREDITLIMIT, 0) AS CreditLimit,
                        COALESCE(TRIM(c.SUSPENDED), 'N') AS Suspended
                    FROM clients c
                    LEFT JOIN clients_info ci ON ci.DEB_CODE = c.DEB_CODE
                    WHERE COALESCE(c.SUSPENDED, 'N') != 'Y'
                    ORDER BY c.DEB_NAME ASC;")).ToList();

                // 3. Query Suppliers from subgeneralinfo
                var rawSubs = (await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        TRIM(s.CRNUMBER) AS Code,
                        COALESCE(NULLIF(TRIM(s.CRNAME), ''), TRIM(s.CRNUMBER)) AS Name,
                        COALESCE(s.SUBTYPES, 0) AS SubType,
                        COALESCE(TRIM(s.DIESELLINKACCOUNT), '') AS DieselLink,
                        COALESCE(TRIM(s.MAINTENANCELINKACCOUNT), '') AS MaintLink,
                        COALESCE(TRIM(s.CRE_CONTACT), '') AS ContactPerson,
                        COALESCE(TRIM(s.CRE_TEL_NO1), '') AS Telephone,
                        COALESCE(TRIM(s.CRE_E_MAIL), '') AS Email,
                        COALESCE(s.CREDITLIMIT, 0) AS CreditLimit,
                        COALESCE(TRIM(s.SUSPENDED), 'N') AS Suspended
                    FROM subgeneralinfo s
                    WHERE COALESCE(s.SUSPENDED, 'N') != 'Y'
                    ORDER BY s.CRNAME ASC;")).ToList();

                // These sets hold only non-suspended codes, because both queries filter out
                // suspended rows. The suggestion logic uses them to test whether a derived code
                // exists on the debtor or the creditor side. Matching ignores case.
                var isDebtorCode = new HashSet<string>(rawClients.Select(c => (string)Convert.ToString(c.Code ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
                var isCreditorCode = new HashSet<string>(rawSubs.Select(s => (string)Convert.ToString(s.Code ?? "").Trim()), StringComparer.OrdinalIgnoreCase);

                // Clients holds one entry per debtor. The diesel and maintenance lists can hold
                // the same code twice, once as DEBTOR and once as CREDITOR, when it exists in both
                // tables.
                var clientList = new List<ReceiptAccountLookupDto>();
                var dieselAccountList = new List<ReceiptAccountLookupDto>();
                var maintAccountList = new List<ReceiptAccountLookupDto>();

                // Process Clients as DEBTOR ledger accounts
                foreach (var raw in rawClients)
                {
                    // Rows whose code is blank after trimming are skipped entirely and appear in
                    // no list.
                    string code = Convert.ToString(raw.Code ?? "").Trim();
                    if (string.IsNullOrEmpty(code)) continue;

                    // The query already falls back to the code when the name is blank; the null
                    // check here covers a null name value.
                    string name = Convert.ToString(raw.Name ?? code).Trim();
                    // A missing debtor type arrives as 0, which maps to the transport client label
                    // below and joins both the diesel and maintenance lists.
                    int debType = Convert.ToInt32(raw.DebType ?? 0);
                    string maintLink = Convert.ToString(raw.MaintLink ?? "").Trim();

                    // Only types 1 to 3 have their own labels; any other value, including 0, falls
                    // to the default.
                    string acctLabel;
                    switch (debType)
                    {
                        case 1: acctLabel = "Diesel Debtor"; break;
                        case 2: acctLabel = "Maintenance Debtor"; break;
                        case 3: acctLabel = "Washbay Debtor"; break;
                        default: acctLabel = "Transport Client"; break;
                    }

                    // The diesel suggestion takes the first match in this order: "D" plus the code
                    // as a debtor, "D-" plus the code as a debtor, the same code as a supplier,
                    // then the client itself if it has open system type 2 items. For code ACME, an
                    // existing debtor DACME wins even when D-ACME and supplier ACME also exist. If
                    // nothing matches, both values stay null.
                    string? suggestedDiesel = null;
                    string? suggestedDieselSide = null;
                    if (isDebtorCode.Contains("D" + code))
                    {
                        suggestedDiesel = "D" + code;
                        suggestedDieselSide = "DEBTOR";
                    }
                    else if (isDebtorCode.Contains("D-" + code))
                    {
                        suggestedDiesel = "D-" + code;
                        suggestedDieselSide = "DEBTOR";
                    }
                    else if (isCreditorCode.Contains(code))
                    {
                        suggestedDiesel = code;
                        suggestedDieselSide = "CREDITOR";
                    }
                    else if (GetBalDetails(rawBalances, code, st => st == 2, null).Item2 > 0)
                    {
                        suggestedDiesel = code;
                        suggestedDieselSide = "DEBTOR";
                    }

                    string? suggestedMaint = null;
                    string? suggestedMaintSide = null;
                    // An explicit maintenance link always wins over the derived codes below. Its
                    // side is CREDITOR only when the link is a supplier code and not also a debtor
                    // code. Otherwise it is DEBTOR, even when the link matches neither set.
                    if (!string.IsNullOrWhiteSpace(maintLink))
                    {
                        suggestedMaint = maintLink;
                        suggestedMaintSide = isCreditorCode.Contains(maintLink) && !isDebtorCode.Contains(maintLink) ? "CREDITOR" : "DEBTOR";
                    }
                    else if (isDebtorCode.Contains("M" + code))
                    {
                        suggestedMaint = "M" + code;
                        suggestedMaintSide = "DEBTOR";
                    }
                    else if (isDebtorCode.Contains("M-" + code))
                    {
                        suggestedMaint = "M-" + code;
                        suggestedMaintSide = "DEBTOR";
                    }
                    else if (isCreditorCode.Contains(code))
                    {
                        suggestedMaint = code;
                        suggestedMaintSide = "CREDITOR";
                    }
                    else if (GetBalDetails(rawBalances, code, st => st >= 3, null).Item2 > 0)
                    {
                        suggestedMaint = code;
                        suggestedMaintSide = "DEBTOR";
                    }

                    // The client's own balance, count and draft flag come from system type 1 only.
                    // Diesel (2) and maintenance (3 and above) balances are reported in their own
                    // lists.
                    var mainBal = GetBalDetails(rawBalances, code, st => st == 1, "DEBTOR");
                    // TryGetValue leaves unallBal at 0 when the account has no unallocated rows
                    // above the threshold.
                    unallByAcc.TryGetValue(code, out decimal unallBal);

                    // The same unallocated total, rounded to two places, is repeated on the
                    // client, diesel and maintenance entries for this code, since it is not split
                    // by system type.
                    clientList.Add(new ReceiptAccountLookupDto
                    {
                        Code = code,
                        Name = name,
                        LedgerSide = "DEBTOR",
                        AccountType = debType,
                        AccountTypeLabel = acctLabel,
                        SuggestedDieselAccount = suggestedDiesel,
                        SuggestedDieselSide = suggestedDieselSide,
                        SuggestedMaintAccount = suggestedMaint,
                        SuggestedMaintSide = suggestedMaintSide,
                        ContactPerson = Convert.ToString(raw.ContactPerson ?? ""),
                        Telephone = Convert.ToString(raw.Telephone ?? ""),
                        Email = Convert.ToString(raw.Email ?? ""),
                        CreditLimit = Convert.ToDecimal(raw.CreditLimit ?? 0),
                        OpenBalance = mainBal.Item1,
                        OpenInvoiceCount = mainBal.Item2,
                        UnallocatedBalance = Math.Round(unallBal, 2),
                        HasDraftAllocations = mainBal.Item3,
                        Suspended = Convert.ToString(raw.Suspended ?? "N"),
                    });

                    // A debtor joins the diesel list when it is a diesel debtor (type 1), a
                    // transport client (type 0), or has open system type 2 items. A maintenance or
                    // washbay debtor therefore appears here only when it has open diesel items.
                    var dieselBal = GetBalDetails(rawBalances, code, st => st == 2, "DEBTOR");
                    if (debType == 1 || dieselBal.Item2 > 0 || debType == 0)
                    {
                        dieselAccountList.Add(new ReceiptAccountLookupDto
                        {
                            Code = code,
                            Name = name,
                            LedgerSide = "DEBTOR",
                            AccountType = debType,
                            AccountTypeLabel = debType == 1 ? "Diesel Debtor" : "Client Debtor (Diesel)",
                            ContactPerson = Convert.ToString(raw.ContactPerson ?? ""),
                            Telephone = Convert.ToString(raw.Telephone ?? ""),
                            Email = Convert.ToString(raw.Email ?? ""),
                            OpenBalance = dieselBal.Item1,
                            OpenInvoiceCount = dieselBal.Item2,
                            UnallocatedBalance = Math.Round(unallBal, 2),
                            HasDraftAllocations = dieselBal.Item3,
                        });
                    }

                    // Same rule for maintenance: type 2, type 0, or any open items with system
                    // type 3 or above. Washbay debtors (type 3) reach this list only through open
                    // items.
                    var maintBal = GetBalDetails(rawBalances, code, st => st >= 3, "DEBTOR");
                    if (debType == 2 || maintBal.Item2 > 0 || debType == 0)
                    {
                        maintAccountList.Add(new ReceiptAccountLookupDto
                        {
                            Code = code,
                            Name = name,
                            LedgerSide = "DEBTOR",
                            AccountType = debType,
                            AccountTypeLabel = debType == 2 ? "Maintenance Debtor" : "Client Debtor (Maint)",
                            ContactPerson = Convert.ToString(raw.ContactPerson ?? ""),
                            Telephone = Convert.ToString(raw.Telephone ?? ""),
                            Email = Convert.ToString(raw.Email ?? ""),
                            OpenBalance = maintBal.Item1,
                            OpenInvoiceCount = maintBal.Item2,
                            UnallocatedBalance = Math.Round(unallBal, 2),
                            HasDraftAllocations = maintBal.Item3,
                        });
                    }
                }

                // Process Suppliers as CREDITOR ledger accounts for contra offset
                foreach (var raw in rawSubs)
                {
                    // Suppliers follow the same skip rule for blank codes and the same null-name
                    // fallback as debtors.
                    string code = Convert.ToString(raw.Code ?? "").Trim();
                    if (string.IsNullOrEmpty(code)) continue;

                    string name = Convert.ToString(raw.Name ?? code).Trim();
                    int subType = Convert.ToInt32(raw.SubType ?? 0);

                    string acctLabel;
                    // Every supplier label marks the entry as a contra offset. Types other than 1
                    // and 2, including a missing type read as 0, get the generic label.
                    switch (subType)
                    {
                        case 1: acctLabel = "Fuel Supplier (Contra Offset)"; break;
                        case 2: acctLabel = "Maintenance Supplier (Contra Offset)"; break;
                        default: acctLabel = "Subcontractor / Supplier (Contra Offset)"; break;
                    }

                    // Supplier balances pass null as the side, while debtor list balances pass
                    // "DEBTOR". Both read the same per-account rows from the first query.
                    var dieselBal = GetBalDetails(rawBalances, code, st => st == 2, null);
                    var maintBal = GetBalDetails(rawBalances, code, st => st >= 3, null);
                    unallByAcc.TryGetValue(code, out decimal unallBal);

                    // Fuel suppliers (type 1) and generic suppliers (type 0) always join the
                    // diesel list. Others join only with open system type 2 items.
                    if (subType == 1 || subType == 0 || dieselBal.Item2 > 0)
                    {
                        dieselAccountList.Add(new ReceiptAccountLookupDto
                        {
                            Code = code,
                            Name = name,
                            LedgerSide = "CREDITOR",
                            AccountType = subType,
                            AccountTypeLabel = acctLabel,
                            ContactPerson = Convert.ToString(raw.ContactPerson ?? ""),
                            Telephone = Convert.ToString(raw.Telephone ?? ""),
                            Email = Convert.ToString(raw.Email ?? ""),
                            OpenBalance = dieselBal.Item1,
                            OpenInvoiceCount = dieselBal.Item2,
                            UnallocatedBalance = Math.Round(unallBal, 2),
                            HasDraftAllocations = dieselBal.Item3,
                        });
                    }

                    // Maintenance suppliers (type 2) and generic suppliers always join; others
                    // join only with open items of system type 3 or above.
                    if (subType == 2 || subType == 0 || maintBal.Item2 > 0)
                    {
                        maintAccountList.Add(new ReceiptAccountLookupDto
                        {
                            Code = code,
                            Name = name,
                            LedgerSide = "CREDITOR",
                            AccountType = subType,
                            AccountTypeLabel = acctLabel,
                            ContactPerson = Convert.ToString(raw.ContactPerson ?? ""),
                            Telephone = Convert.ToString(raw.Telephone ?? ""),
                            Email = Convert.ToString(raw.Email ?? ""),
                            OpenBalance = maintBal.Item1,
                            OpenInvoiceCount = maintBal.Item2,
                            UnallocatedBalance = Math.Round(unallBal, 2),
                            HasDraftAllocations = maintBal.Item3,
                        });
                    }
                }

                // Sorting descending on the boolean puts accounts with open items first, then
                // orders each group by name. A supplier with 2 open items therefore precedes a
                // debtor named earlier in the alphabet that has none.
                dieselAccountList = dieselAccountList.OrderByDescending(x => x.OpenInvoiceCount > 0).ThenBy(x => x.Name).ToList();
                maintAccountList = maintAccountList.OrderByDescending(x => x.OpenInvoiceCount > 0).ThenBy(x => x.Name).ToList();

                // Bank Accounts List
                var bankAccounts = new List<BankAccountLookupDto>();
                // A failed bank query is swallowed and leaves the list empty, which triggers the
                // fallback below rather than failing the whole response.
                try
                {
                    var rawBanks = (await conn.QueryAsync<BankAccountLookupDto>(@"
                        SELECT 
                            TRIM(GLCODE) AS Code,
                            COALESCE(NULLIF(TRIM(GLDESCRIPTION), ''), TRIM(GLCODE)) AS Description
                        FROM glaccounts
                        WHERE bankaccount = 'Y'
                          AND COALESCE(SUSPENDED, 'N') != 'Y'
                        ORDER BY GLCODE ASC;")).ToList();
                    bankAccounts.AddRange(rawBanks);
                }
                catch
                {
                    // Ignore
                }

                // The fallback entry is used only when the query failed or returned no bank
                // accounts.
                if (bankAccounts.Count == 0)
                {
                    bankAccounts.Add(new BankAccountLookupDto { Code = "BANK", Description = "BANK - Main Bank Account", IsContra = false });
                }

                // The contra pseudo-account is appended unless the query already returned a code
                // matching it, ignoring case, so it appears at most once from this step and is the
                // only entry flagged IsContra here.
                if (!bankAccounts.Any(b => string.Equals(b.Code, "*CL*", StringComparison.OrdinalIgnoreCase)))
                {
                    bankAccounts.Add(new BankAccountLookupDto { Code = "*CL*", Description = "*CL* - Client Fuel / Maint Contra Offset", IsContra = true });
                }

                // Periods List
                var periodList = new List<PeriodLookupDto>();
                // The current period is encoded as year times 100 plus month, so month 7 gives a
                // value ending in 07.
                int currentYearMonth = DateTime.Today.Year * 100 + DateTime.Today.Month;
                try
                {
                    // Only periods above 200000 are read, newest first, capped at 48 distinct
                    // values. The connection is reused, so this runs after the ledger queries.
                    var periodRows = (await conn.QueryAsync<int>(@"
                        SELECT DISTINCT tranperiods AS Period
                        FROM tranperiods
                        WHERE tranperiods > 200000
                        ORDER BY tranperiods DESC
                        LIMIT 48;")).ToList();
                    // Each period keeps its numeric value and gets a display label built from it.
                    foreach (var p in periodRows)
                    {
                        periodList.Add(new PeriodLookupDto { Period = p, Label = FormatPeriodLabel(p) });
                    }
                }
                catch
                {
                    // Ignore
                }

                // When no loaded period matches the current one per IsCurrentPeriod, including
                // when the query failed, a current entry is put first so the list is never empty.
                if (!periodList.Any(p => IsCurrentPeriod(p, currentYearMonth)))
                {
                    periodList.Insert(0, new PeriodLookupDto { Period = currentYearMonth, Label = FormatPeriodLabel(currentYearMonth) });
                }

                // This preview stays in place if the sequence service throws.
                var nextReceiptPreview = "DDR00001";
                try
                {
                    // The preview only reads the next number; nothing in this method reserves or
                    // stores it.
                    nextReceiptPreview = await _docSeqService.PreviewNextDocumentNumberAsync("DR", "DDR", 1, 6);
                }
                catch
                {
                    // Keep fallback
                }

                // CurrentPeriod takes the first matching period value and otherwise falls back to
                // the computed year-month, so it always has a value.
                return Ok(new
                {
                    Clients = clientList,
                    DieselAccounts = dieselAccountList,
                    MaintenanceAccounts = maintAccountList,
                    BankAccounts = bankAccounts,
                    Periods = periodList,
                    CurrentPeriod = periodList.FirstOrDefault(p => IsCurrentPeriod(p, currentYearMonth))?.Period ?? currentYearMonth,
                    NextReceiptNumber = nextReceiptPreview
                });
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack before the response is built.
                _logger.LogError(ex, "Error loading customer receipt lookups");
                // The client receives the exception message in details alongside the fixed error
                // text.
                return StatusCode(500, new { error = "Failed to load customer receipt lookups", details = ex.Message });
            }
        }
    }
}
