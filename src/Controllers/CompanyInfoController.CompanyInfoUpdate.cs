/*
 * Handles an HTTP PUT that saves the company settings row in companyinfo by merging the posted
 * CompanyInfo with the row already stored. It first works out which row to write: the requested
 * code, else any existing row, else a newly inserted minimal row. It then decodes an optional
 * base64 logo, builds one DynamicParameters set field by field, and runs a single UPDATE keyed on
 * the resolved code. Fields follow different merge rules: some keep the stored value when omitted,
 * some reset to a fixed default, and many Y/N flags are normalised. After the main write it
 * upserts a cash customer in subgeneralinfo, copies API credentials to apiservers row 0 and writes
 * an audit entry, each with its errors ignored.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CompanyInfoController : ControllerBase
    {
        /// <summary>
        /// PUT endpoint whose body binds to CompanyInfo. Exceptions from the lookup, the insert or
        /// the main UPDATE are not caught here, so they leave the method before any of the sync
        /// steps near the end run. Every other path ends with the same 200 message.
        /// </summary>
        [HttpPut]
        public async Task<IActionResult> UpdateCompanyInfo([FromBody] CompanyInfo request)
        {
            // With a null payload the method stops here, before any connection is opened or any
            // row is read.
            if (request == null)
            {
                return BadRequest(new { message = "Invalid company information payload" });
            }

            // Any code of zero or below is treated as 1: a COMPANYCODE of 0 or -3 becomes 1, while
            // 4 stays 4. This value keys the lookup, the insert, the main UPDATE and the audit
            // record. It may be replaced below by the code of a fallback row.
            var code = request.COMPANYCODE > 0 ? request.COMPANYCODE : 1;

            // The connection is disposed when the method returns. The statements below run one
            // after another on it with no transaction around them, so a write that succeeded stays
            // in place if a later one throws.
            using var connection = _dbConnectionFactory.CreateConnection();
            const string lookupQuery = "SELECT * FROM companyinfo WHERE COMPANYCODE = @CompanyCode LIMIT 1";
            // QueryFirstOrDefaultAsync maps the selected columns onto CompanyInfo by name and
            // yields null when no row has this code. The row found here feeds every
            // request-then-stored fallback further down and is the before-state in the audit
            // entry.
            var existing = await connection.QueryFirstOrDefaultAsync<CompanyInfo>(lookupQuery, new { CompanyCode = code });
            if (existing == null)
            {
                // With no row for the requested code, any single row is taken instead. There is no
                // ORDER BY, so when several rows exist, which one comes back is left to the
                // database.
                const string selectAnyQuery = "SELECT * FROM companyinfo LIMIT 1";
                existing = await connection.QueryFirstOrDefaultAsync<CompanyInfo>(selectAnyQuery);
                // Adopting the fallback row's code makes the main UPDATE target that row: a
                // request for code 1 against a table whose only row has code 7 updates row 7. A
                // fallback row with code 0 or below keeps the requested code, and the branch below
                // writes that code onto it.
                if (existing != null && existing.COMPANYCODE > 0)
                {
                    code = existing.COMPANYCODE;
                }
            }

            // Still null here means both queries found nothing, so the table has no rows at all.
            if (existing == null)
            {
                // INSERT IGNORE creates a minimal row with only the code, the name and two Y/N
                // defaults, so the full UPDATE below has a row to match. On a duplicate key, MySQL
                // turns the error into a warning and adds no row. On this path existing stays
                // null, so every field below comes from the request or from its hard-coded
                // default.
                var insertSql = @"INSERT IGNORE INTO companyinfo (COMPANYCODE, COMPANYNAME, showlogo, USEDIFFCOMP) VALUES (@CompanyCode, @CompanyName, 'Y', 'N')";
                await connection.ExecuteAsync(insertSql, new { CompanyCode = code, CompanyName = request.COMPANYNAME ?? string.Empty });
            }
            else if (existing.COMPANYCODE <= 0)
            {
                // Set COMPANYCODE on the existing row so subsequent updates work
                await connection.ExecuteAsync(
                    "UPDATE companyinfo SET COMPANYCODE = @CompanyCode LIMIT 1",
                    new { CompanyCode = code });
            }

            // Starts from the stored logo bytes, or null when no row existed. An empty or
            // whitespace LogoBase64 leaves this value as it is, so omitting the logo keeps the
            // stored one rather than clearing it.
            byte[]? logoBytes = existing?.logo;
            if (!string.IsNullOrWhiteSpace(request.LogoBase64))
            {
                try
                {
                    var b64 = request.LogoBase64;
                    // Strips a data-URL header: "data:image/png;base64,AAAA" becomes "AAAA". Only
                    // the text up to the first comma is removed, and plain base64 with no comma
                    // passes through unchanged.
                    var commaIdx = b64.IndexOf(',');
                    if (commaIdx >= 0) b64 = b64.Substring(commaIdx + 1);
                    // logoBytes is reassigned only after FromBase64String returns. When decoding
                    // throws FormatException, the value set above survives the catch.
                    logoBytes = Convert.FromBase64String(b64);
                }
                catch { /* ignore invalid base64 – keep existing logo */ }
            }

            // One statement overwrites every listed column of the row whose COMPANYCODE equals the
            // resolved code. Each @ placeholder here needs a parameters.Add below with the same
            // name. A column missing from this list is never changed by this endpoint.
            var sql = @"
                UPDATE companyinfo SET
                    COMPANYNAME = @COMPANYNAME,
                    ADDRESS1 = @ADDRESS1,
                    ADDRESS2 = @ADDRESS2,
                    ADDRESS3 = @ADDRESS3,
                    ADDRESS4 = @ADDRESS4,
                    ADDRESSCODE = @ADDRESSCODE,
                    POSTALADDRESS1 = @POSTALADDRESS1,
                    POSTALADDRESS2 = @POSTALADDRESS2,
                    POSTALADDRESS3 = @POSTALADDRESS3,
                    POSTALADDRESS4 = @POSTALADDRESS4,
                    POSTALCODE = @POSTALCODE,
                    COMPANYTEL = @COMPANYTEL,
                    COMPANYFAX = @COMPANYFAX,
                    COMPANYREG = @COMPANYREG,
                    COMPANYVAT = @COMPANYVAT,
                    LOGOPATH = @LOGOPATH,
                    logo = @LogoBytes,
                    showlogo = @showlogo,
                    USEDIFFCOMP = @USEDIFFCOMP,
                    BANKDETAILS1 = @BANKDETAILS1,
                    BANKDETAILS2 = @BANKDETAILS2,
                    BANKDETAILS3 = @BANKDETAILS3,
                    BANKDETAILS4 = @BANKDETAILS4,
                    BANKDETAIL5 = @BANKDETAIL5,
                    BANKDETAILS6 = @BANKDETAILS6,
                    BANKDETAILS7 = @BANKDETAILS7,
                    BANKDETAILS8 = @BANKDETAILS8,
                    BANKSTATEMENT = @BANKSTATEMENT,
                    BANKSTATEMENT2 = @BANKSTATEMENT2,
                    LOADCONPREFIX = @LOADCONPREFIX,
                    LOADCONTYPE = @LOADCONTYPE,
                    TRIPSHEETTYPE = @TRIPSHEETTYPE,
                    STATEMENTTYPE = @STATEMENTTYPE,
                    INSTRUCTORDER = @INSTRUCTORDER,
                    JobCompType = @JobCompType,
                    jobcardtype = @jobcardtype,
                    compemail = @compemail,
                    emailaddress = @emailaddress,
                    BTBRANCHCODE = @BTBRANCHCODE,
                    BTACCOUNTNO = @BTACCOUNTNO,
                    USEFINLINKSYSTEM = @USEFINLINKSYSTEM,
                    FINLINKSYSTEM = @FINLINKSYSTEM,
                    FINLINKSYSTEMCOUNT = @FINLINKSYSTEMCOUNT,
                    FIN1NAME = @FIN1NAME,
                    FIN2NAME = @FIN2NAME,
                    SSCLOADCONLOADDATE = @SSCLOADCONLOADDATE,
                    SSCLOADCONOFFLOADDATE = @SSCLOADCONOFFLOADDATE,
                    SSCLOADCONRECEIVEDATE = @SSCLOADCONRECEIVEDATE,
                    SSCLOADCONCOMPLETEDATE = @SSCLOADCONCOMPLETEDATE,
                    allowreprint = @allowreprint,
                    allowdieselproforma = @allowdieselproforma,
                    allowtrailerblowerfueling = @allowtrailerblowerfueling,
                    removesubinvdocs = @removesubinvdocs,
                    NOFUTUREINVDATE = @NOFUTUREINVDATE,
                    UNIQUEORDER = @UNIQUEORDER,
                    autocanceldieselorders = @autocanceldieselorders,
                    FORCEDIESELDRIVER = @FORCEDIESELDRIVER,
                    FORCELOADDRIVER = @FORCELOADDRIVER,
                    PRINTTOTALSSEND = @PRINTTOTALSSEND,
                    PRINTLOADSAVE = @PRINTLOADSAVE,
                    UNIQUEWASHBAYDOCKET = @UNIQUEWASHBAYDOCKET,
                    SUBUNINVSHOW = @SUBUNINVSHOW,
                    monitordieselupfrontcl = @monitordieselupfrontcl,
                    monitorloadssub = @monitorloadssub,
                    monitorcancelloads = @monitorcancelloads,
                    dieselnonretail = @dieselnonretail,
                    LOADCUSTOMERS = @LOADCUSTOMERS,
                    USEDOCKETNOINVNO = @USEDOCKETNOINVNO,
                    USEADDINFONONCON = @USEADDINFONONCON,
                    NONCONDISPLAYFUEL = @NONCONDISPLAYFUEL,
                    UNIQUESHORTDESC = @UNIQUESHORTDESC,
                    washbayinvloads = @washbayinvloads,
                    subsoverrite = @subsoverrite,
                    forcescandocs = @forcescandocs,
                    linkloadsvat = @linkloadsvat,
                    UNIQUEWAYBILLS = @UNIQUEWAYBILLS,
                    loadcoscutoffdate = @loadcoscutoffdate,
                    dieselcutoffdate = @dieselcutoffdate,
                    hidecanceloadsplanning = @hidecanceloadsplanning,
                    sendloadconsprocess = @sendloadconsprocess,
                    grossweightreport = @grossweightreport,
                    planningshortdesc = @planningshortdesc,
                    loadsmustreceived = @loadsmustreceived,
                    markmultiloadready = @markmultiloadready,
                    SSUNIQUECLIENTDOCKET = @SSUNIQUECLIENTDOCKET,
                    monitorvehiclechanges = @monitorvehiclechanges,
                    employeedemerit = @employeedemerit,
                    vehicledemerit = @vehicledemerit,
                    autocanceldieselordersdays = @autocanceldieselordersdays,
                    DEFDIESELORDERS = @DEFDIESELORDERS,
                    DEFLOADORDERS = @DEFLOADORDERS,
                    finesbrnno = @finesbrnno,
                    finesidno = @finesidno,
                    ADD1DESC = @ADD1DESC,
                    ADD2DESC = @ADD2DESC,
                    ADD3DESC = @ADD3DESC,
                    ADD4DESC = @ADD4DESC,
                    ADD5DESC = @ADD5DESC,
                    ADD6DESC = @ADD6DESC,
                    ADD7DESC = @ADD7DESC,
                    DCLPERC = @DCLPERC,
                    WEBSERVERADDRESS = @WEBSERVERADDRESS,
                    WEBSERVERPORT = @WEBSERVERPORT,
                    DBSERVERADDRESS = @DBSERVERADDRESS,
                    DBSERVERPORT = @DBSERVERPORT,
                    WEBSERVERDB = @WEBSERVERDB,
                    WEBSERVERDBUSER = @WEBSERVERDBUSER,
                    WEBSERVERDBPASS = @WEBSERVERDBPASS,
                    apiserverurl = @apiserverurl,
                    apiserveraccount = @apiserveraccount,
                    apiusername = @apiusername,
                    apipassword = @apipassword,
                    apikey = @apikey,
                    smsdiesel = @smsdiesel,
                    smsdieselurl = @smsdieselurl,
                    smsdieseluser = @smsdieseluser,
                    smsdieselpassword = @smsdieselpassword,
                    diesel_dispatch_channel = @diesel_dispatch_channel,
                    whatsapp_enabled = @whatsapp_enabled,
                    telegram_enabled = @telegram_enabled,
                    whatsapp_provider = @whatsapp_provider,
                    whatsapp_api_url = @whatsapp_api_url,
                    whatsapp_api_token = @whatsapp_api_token,
                    whatsapp_phone_number_id = @whatsapp_phone_number_id,
                    whatsapp_business_account_id = @whatsapp_business_account_id,
                    whatsapp_cost_per_msg = @whatsapp_cost_per_msg,
                    AUTOMAILSYSTEM = @AUTOMAILSYSTEM,
                    MAILSERVER = @MAILSERVER,
                    MAILSERVERPORT = @MAILSERVERPORT,
                    MAILSERVERPROTOCOL = @MAILSERVERPROTOCOL,
                    MAILSERVERSSL = @MAILSERVERSSL,
                    MAILSERVERAUTH = @MAILSERVERAUTH,
                    MAILSERVERUSER = @MAILSERVERUSER,
                    MAILSERVERPASS = @MAILSERVERPASS,
                    webdbserver = @webdbserver,
                    senddocauto = @senddocauto,
                    usenewscan = @usenewscan,
                    basescanfolder = @basescanfolder,
                    ftpserver = @ftpserver,
                    ftpport = @ftpport,
                    ftpuser = @ftpuser,
                    ftppassword = @ftppassword,
                    MISCGLFORCE = @MISCGLFORCE,
                    MISCINVLOADS = @MISCINVLOADS,
                    jobnullqty = @jobnullqty,
                    joborder = @joborder,
                    jobcarddashb = @jobcarddashb,
                    orderapproval = @orderapproval,
                    maint_quotation_enabled = @maint_quotation_enabled,
                    maint_quote_policy = @maint_quote_policy,
                    maint_quote_threshold_amount = @maint_quote_threshold_amount,
                    maint_quote_approval_enabled = @maint_quote_approval_enabled,
                    maint_invoice_balance_check = @maint_invoice_balance_check,
                    maint_invoice_tolerance_amount = @maint_invoice_tolerance_amount,
                    CUSTMISCTYPE = @CUSTMISCTYPE,
                    SUPPMISCTYPE = @SUPPMISCTYPE,
                    STOCKSTDPERC = @STOCKSTDPERC,
                    STOCKDEDPERC = @STOCKDEDPERC,
                    STOCKSPEPERC = @STOCKSPEPERC,
                    JOBCARDPREFIX = @JOBCARDPREFIX,
                    REQUESTPREFIX = @REQUESTPREFIX,
                    ORDERSPREFIX = @ORDERSPREFIX,
                    stock_costing_method = @stock_costing_method,
                    tfn_pull_enabled = @tfn_pull_enabled,
                    tfn_pull_interval_minutes = @tfn_pull_interval_minutes,
                    ai_ingest_loads_driver = @ai_ingest_loads_driver,
                    ai_ingest_loads_scan_upload = @ai_ingest_loads_scan_upload,
                    ai_ingest_loads_subcontractor = @ai_ingest_loads_subcontractor,
                    ai_ingest_supp_inv_jobcards = @ai_ingest_supp_inv_jobcards,
                    ai_ingest_supp_inv_misc = @ai_ingest_supp_inv_misc,
                    fuelu2_pull_enabled = @fuelu2_pull_enabled,
                    fuelu2_pull_interval_minutes = @fuelu2_pull_interval_minutes,
                    fms_pull_enabled = @fms_pull_enabled,
                    fms_pull_interval_minutes = @fms_pull_interval_minutes,
                    melnezo_pull_enabled = @melnezo_pull_enabled,
                    melnezo_pull_interval_minutes = @melnezo_pull_interval_minutes,
                    tffl_pull_enabled = @tffl_pull_enabled,
                    tffl_pull_interval_minutes = @tffl_pull_interval_minutes,
                    bbsoft_pull_enabled = @bbsoft_pull_enabled,
                    bbsoft_pull_interval_minutes = @bbsoft_pull_interval_minutes,
                    rps_pull_enabled = @rps_pull_enabled,
                    rps_pull_interval_minutes = @rps_pull_interval_minutes,
                    depotflow_pull_enabled = @depotflow_pull_enabled,
                    depotflow_pull_interval_minutes = @depotflow_pull_interval_minutes,
                    tungsten_pull_enabled = @tungsten_pull_enabled,
                    tungsten_pull_interval_minutes = @tungsten_pull_interval_minutes,
                    st_diesel_pull_enabled = @st_diesel_pull_enabled,
                    st_diesel_pull_interval_minutes = @st_diesel_pull_interval_minutes,
                    st_washbay_pull_enabled = @st_washbay_pull_enabled,
                    st_washbay_pull_interval_minutes = @st_washbay_pull_interval_minutes,
                    st_load_push_enabled = @st_load_push_enabled,
                    st_load_push_interval_minutes = @st_load_push_interval_minutes,
                    disable_all_api_pull = @disable_all_api_pull
                WHERE COMPANYCODE = @CompanyCode";

            // Parameters are added one at a time because many values are computed first. Each name
            // is matched to an @ placeholder in the statement above.
            var parameters = new DynamicParameters();
            // CompanyCode feeds only the WHERE clause, so the row is matched by the resolved code
            // rather than by the raw request code.
            parameters.Add("CompanyCode", code);
            // Pattern for most text fields: request value, then stored value, then empty string.
            // Only null falls through, so an empty string in the request clears a column: ADDRESS2
            // "" stores "", while ADDRESS2 null keeps the stored address.
            parameters.Add("COMPANYNAME", request.COMPANYNAME ?? existing?.COMPANYNAME ?? string.Empty);
            parameters.Add("ADDRESS1", request.ADDRESS1 ?? existing?.ADDRESS1 ?? string.Empty);
            parameters.Add("ADDRESS2", request.ADDRESS2 ?? existing?.ADDRESS2 ?? string.Empty);
            parameters.Add("ADDRESS3", request.ADDRESS3 ?? existing?.ADDRESS3 ?? string.Empty);
            parameters.Add("ADDRESS4", request.ADDRESS4 ?? existing?.ADDRESS4 ?? string.Empty);
            parameters.Add("ADDRESSCODE", request.ADDRESSCODE ?? existing?.ADDRESSCODE ?? string.Empty);
            parameters.Add("POSTALADDRESS1", request.POSTALADDRESS1 ?? existing?.POSTALADDRESS1 ?? string.Empty);
            parameters.Add("POSTALADDRESS2", request.POSTALADDRESS2 ?? existing?.POSTALADDRESS2 ?? string.Empty);
            parameters.Add("POSTALADDRESS3", request.POSTALADDRESS3 ?? existing?.POSTALADDRESS3 ?? string.Empty);
            parameters.Add("POSTALADDRESS4", request.POSTALADDRESS4 ?? existing?.POSTALADDRESS4 ?? string.Empty);
            parameters.Add("POSTALCODE", request.POSTALCODE ?? existing?.POSTALCODE ?? string.Empty);
            parameters.Add("COMPANYTEL", request.COMPANYTEL ?? existing?.COMPANYTEL ?? string.Empty);
            parameters.Add("COMPANYFAX", request.COMPANYFAX ?? existing?.COMPANYFAX ?? string.Empty);
            parameters.Add("COMPANYREG", request.COMPANYREG ?? existing?.COMPANYREG ?? string.Empty);
            parameters.Add("COMPANYVAT", request.COMPANYVAT ?? existing?.COMPANYVAT ?? string.Empty);
            parameters.Add("LOGOPATH", request.LOGOPATH ?? existing?.LOGOPATH ?? string.Empty);
            parameters.Add("LogoBytes", logoBytes);
            // showlogo and USEDIFFCOMP treat blank as absent and fall back to the stored value,
            // then to Y or N. A non-blank value is written as sent, with no Y/N normalisation, so
            // "yes" is stored as "yes".
            parameters.Add("showlogo", !string.IsNullOrWhiteSpace(request.showlogo) ? request.showlogo : (existing?.showlogo ?? "Y"));
            parameters.Add("USEDIFFCOMP", !string.IsNullOrWhiteSpace(request.USEDIFFCOMP) ? request.USEDIFFCOMP : (existing?.USEDIFFCOMP ?? "N"));
            parameters.Add("BANKDETAILS1", request.BANKDETAILS1 ?? existing?.BANKDETAILS1 ?? string.Empty);
            parameters.Add("BANKDETAILS2", request.BANKDETAILS2 ?? existing?.BANKDETAILS2 ?? string.Empty);
            parameters.Add("BANKDETAILS3", request.BANKDETAILS3 ?? existing?.BANKDETAILS3 ?? string.Empty);
            parameters.Add("BANKDETAILS4", request.BANKDETAILS4 ?? existing?.BANKDETAILS4 ?? string.Empty);
            parameters.Add("BANKDETAIL5", request.BANKDETAIL5 ?? existing?.BANKDETAIL5 ?? string.Empty);
            parameters.Add("BANKDETAILS6", request.BANKDETAILS6 ?? existing?.BANKDETAILS6 ?? string.Empty);
            parameters.Add("BANKDETAILS7", request.BANKDETAILS7 ?? existing?.BANKDETAILS7 ?? string.Empty);
            parameters.Add("BANKDETAILS8", request.BANKDETAILS8 ?? existing?.BANKDETAILS8 ?? string.Empty);
            // Unlike the request-only flags further down, the two bank statement flags merge with
            // the stored value before normalising. A null request with a stored Y gives Y, while a
            // request of "y" gives N because the comparison is case-sensitive.
            var bankStatement = request.BANKSTATEMENT ?? existing?.BANKSTATEMENT;
            parameters.Add("BANKSTATEMENT", bankStatement == "Y" ? "Y" : "N");
            var bankStatement2 = request.BANKSTATEMENT2 ?? existing?.BANKSTATEMENT2;
            parameters.Add("BANKSTATEMENT2", bankStatement2 == "Y" ? "Y" : "N");
            parameters.Add("LOADCONPREFIX", request.LOADCONPREFIX ?? existing?.LOADCONPREFIX ?? string.Empty);
            parameters.Add("LOADCONTYPE", request.LOADCONTYPE ?? existing?.LOADCONTYPE ?? string.Empty);
            parameters.Add("TRIPSHEETTYPE", request.TRIPSHEETTYPE ?? existing?.TRIPSHEETTYPE ?? string.Empty);
            parameters.Add("STATEMENTTYPE", request.STATEMENTTYPE ?? existing?.STATEMENTTYPE ?? string.Empty);
            parameters.Add("INSTRUCTORDER", request.INSTRUCTORDER ?? existing?.INSTRUCTORDER ?? string.Empty);
            parameters.Add("JobCompType", request.JobCompType ?? existing?.JobCompType ?? string.Empty);
            parameters.Add("jobcardtype", request.jobcardtype ?? existing?.jobcardtype ?? string.Empty);
            parameters.Add("compemail", request.compemail ?? existing?.compemail ?? string.Empty);
            parameters.Add("emailaddress", request.emailaddress ?? existing?.emailaddress ?? string.Empty);
            parameters.Add("BTBRANCHCODE", request.BTBRANCHCODE ?? existing?.BTBRANCHCODE ?? string.Empty);
            parameters.Add("BTACCOUNTNO", request.BTACCOUNTNO ?? existing?.BTACCOUNTNO ?? string.Empty);
            // USEFINLINKSYSTEM merges with the stored value but is not normalised. The two FINLINK
            // numbers default to 1 only when both the request and the stored row lack them.
            parameters.Add("USEFINLINKSYSTEM", request.USEFINLINKSYSTEM ?? existing?.USEFINLINKSYSTEM ?? "N");
            parameters.Add("FINLINKSYSTEM", request.FINLINKSYSTEM ?? existing?.FINLINKSYSTEM ?? 1);
            parameters.Add("FINLINKSYSTEMCOUNT", request.FINLINKSYSTEMCOUNT ?? existing?.FINLINKSYSTEMCOUNT ?? 1);
            parameters.Add("FIN1NAME", request.FIN1NAME ?? existing?.FIN1NAME ?? string.Empty);
            parameters.Add("FIN2NAME", request.FIN2NAME ?? existing?.FIN2NAME ?? string.Empty);
            // From here most Y/N flags read only the request, and anything other than exactly "Y"
            // is stored as N. Omitting a flag therefore turns off a stored Y, and "y" or "yes"
            // also give N. A client has to send every flag on every save to keep its current
            // state.
            parameters.Add("SSCLOADCONLOADDATE", request.SSCLOADCONLOADDATE == "Y" ? "Y" : "N");
            parameters.Add("SSCLOADCONOFFLOADDATE", request.SSCLOADCONOFFLOADDATE == "Y" ? "Y" : "N");
            parameters.Add("SSCLOADCONRECEIVEDATE", request.SSCLOADCONRECEIVEDATE == "Y" ? "Y" : "N");
            parameters.Add("SSCLOADCONCOMPLETEDATE", request.SSCLOADCONCOMPLETEDATE == "Y" ? "Y" : "N");
            parameters.Add("allowreprint", request.allowreprint == "Y" ? "Y" : "N");
            parameters.Add("allowdieselproforma", request.allowdieselproforma == "Y" ? "Y" : "N");
            parameters.Add("allowtrailerblowerfueling", request.allowtrailerblowerfueling == "Y" ? "Y" : "N");
            parameters.Add("removesubinvdocs", request.removesubinvdocs == "Y" ? "Y" : "N");
            parameters.Add("NOFUTUREINVDATE", request.NOFUTUREINVDATE == "Y" ? "Y" : "N");
            parameters.Add("UNIQUEORDER", request.UNIQUEORDER == "Y" ? "Y" : "N");
            parameters.Add("autocanceldieselorders", request.autocanceldieselorders == "Y" ? "Y" : "N");
            parameters.Add("FORCEDIESELDRIVER", request.FORCEDIESELDRIVER == "Y" ? "Y" : "N");
            parameters.Add("FORCELOADDRIVER", request.FORCELOADDRIVER == "Y" ? "Y" : "N");
            parameters.Add("PRINTTOTALSSEND", request.PRINTTOTALSSEND == "Y" ? "Y" : "N");
            parameters.Add("PRINTLOADSAVE", request.PRINTLOADSAVE == "Y" ? "Y" : "N");
            parameters.Add("UNIQUEWASHBAYDOCKET", request.UNIQUEWASHBAYDOCKET == "Y" ? "Y" : "N");
            parameters.Add("SUBUNINVSHOW", request.SUBUNINVSHOW == "Y" ? "Y" : "N");
            parameters.Add("monitordieselupfrontcl", request.monitordieselupfrontcl == "Y" ? "Y" : "N");
            parameters.Add("monitorloadssub", request.monitorloadssub == "Y" ? "Y" : "N");
            parameters.Add("monitorcancelloads", request.monitorcancelloads == "Y" ? "Y" : "N");
            parameters.Add("dieselnonretail", request.dieselnonretail == "Y" ? "Y" : "N");
            parameters.Add("LOADCUSTOMERS", request.LOADCUSTOMERS == "Y" ? "Y" : "N");
            parameters.Add("USEDOCKETNOINVNO", request.USEDOCKETNOINVNO == "Y" ? "Y" : "N");
            parameters.Add("USEADDINFONONCON", request.USEADDINFONONCON == "Y" ? "Y" : "N");
            parameters.Add("NONCONDISPLAYFUEL", request.NONCONDISPLAYFUEL == "Y" ? "Y" : "N");
            parameters.Add("UNIQUESHORTDESC", request.UNIQUESHORTDESC == "Y" ? "Y" : "N");
            parameters.Add("washbayinvloads", request.washbayinvloads == "Y" ? "Y" : "N");
            parameters.Add("subsoverrite", request.subsoverrite == "Y" ? "Y" : "N");
            parameters.Add("forcescandocs", request.forcescandocs == "Y" ? "Y" : "N");
            parameters.Add("linkloadsvat", request.linkloadsvat == "Y" ? "Y" : "N");
            parameters.Add("UNIQUEWAYBILLS", request.UNIQUEWAYBILLS == "Y" ? "Y" : "N");
            parameters.Add("loadcoscutoffdate", request.loadcoscutoffdate == "Y" ? "Y" : "N");
            parameters.Add("dieselcutoffdate", request.dieselcutoffdate == "Y" ? "Y" : "N");
            parameters.Add("hidecanceloadsplanning", request.hidecanceloadsplanning == "Y" ? "Y" : "N");
            parameters.Add("sendloadconsprocess", request.sendloadconsprocess == "Y" ? "Y" : "N");
            parameters.Add("grossweightreport", request.grossweightreport == "Y" ? "Y" : "N");
            parameters.Add("planningshortdesc", request.planningshortdesc == "Y" ? "Y" : "N");
            parameters.Add("loadsmustreceived", request.loadsmustreceived == "Y" ? "Y" : "N");
            parameters.Add("markmultiloadready", request.markmultiloadready == "Y" ? "Y" : "N");
            parameters.Add("SSUNIQUECLIENTDOCKET", request.SSUNIQUECLIENTDOCKET == "Y" ? "Y" : "N");
            parameters.Add("monitorvehiclechanges", request.monitorvehiclechanges == "Y" ? "Y" : "N");
            // These counts read only the request, so an omitted value resets the column to 0
            // instead of keeping the stored number.
            parameters.Add("employeedemerit", request.employeedemerit ?? 0);
            parameters.Add("vehicledemerit", request.vehicledemerit ?? 0);
            parameters.Add("autocanceldieselordersdays", request.autocanceldieselordersdays ?? 0);
            parameters.Add("DEFDIESELORDERS", request.DEFDIESELORDERS ?? 0);
            parameters.Add("DEFLOADORDERS", request.DEFLOADORDERS ?? 0);
            // Text fields from here on also read only the request, so an omitted value overwrites
            // the stored text with an empty string.
            parameters.Add("finesbrnno", request.finesbrnno ?? string.Empty);
            parameters.Add("finesidno", request.finesidno ?? string.Empty);
            parameters.Add("ADD1DESC", request.ADD1DESC ?? string.Empty);
            parameters.Add("ADD2DESC", request.ADD2DESC ?? string.Empty);
            parameters.Add("ADD3DESC", request.ADD3DESC ?? string.Empty);
            parameters.Add("ADD4DESC", request.ADD4DESC ?? string.Empty);
            parameters.Add("ADD5DESC", request.ADD5DESC ?? string.Empty);
            parameters.Add("ADD6DESC", request.ADD6DESC ?? string.Empty);
            parameters.Add("ADD7DESC", request.ADD7DESC ?? string.Empty);
            // DCLPERC resets to 0 when omitted. No range check is applied, so any decimal the
            // request carries is stored.
            parameters.Add("DCLPERC", request.DCLPERC ?? 0m);
            parameters.Add("WEBSERVERADDRESS", request.WEBSERVERADDRESS ?? string.Empty);
            // Omitted ports fall back to 6000 and 3306. Sent values are stored without a range
            // check, so 0 or a negative port is written as given.
            parameters.Add("WEBSERVERPORT", request.WEBSERVERPORT ?? 6000);
            parameters.Add("DBSERVERADDRESS", request.DBSERVERADDRESS ?? string.Empty);
            parameters.Add("DBSERVERPORT", request.DBSERVERPORT ?? 3306);
            parameters.Add("WEBSERVERDB", request.WEBSERVERDB ?? string.Empty);
            parameters.Add("WEBSERVERDBUSER", request.WEBSERVERDBUSER ?? string.Empty);
            // Secret fields pass both the request value and the stored value to ResolveSecret and
            // store its result. The plain fields around them never consult the stored row.
            parameters.Add("WEBSERVERDBPASS", ResolveSecret(request.WEBSERVERDBPASS, existing?.WEBSERVERDBPASS));
            // The API password and key are resolved once and reused in both companyinfo and the
            // apiservers row 0 update near the end, so both tables receive the same values.
            var resolvedApiPass = ResolveSecret(request.apipassword, existing?.apipassword);
            var resolvedApiKey  = ResolveSecret(request.apikey,      existing?.apikey);

            // These three request-only expressions are repeated in the apiservers update, so a
            // change to how they default has to be made in both places to keep the tables aligned.
            parameters.Add("apiserverurl", request.apiserverurl ?? string.Empty);
            parameters.Add("apiserveraccount", request.apiserveraccount ?? string.Empty);
            parameters.Add("apiusername", request.apiusername ?? string.Empty);
            parameters.Add("apipassword", resolvedApiPass);
            parameters.Add("apikey", resolvedApiKey);
            // smsdiesel follows the strict request-only rule, while its password below goes
            // through ResolveSecret with the stored value.
            parameters.Add("smsdiesel", request.smsdiesel == "Y" ? "Y" : "N");
            parameters.Add("smsdieselurl", request.smsdieselurl ?? string.Empty);
            parameters.Add("smsdieseluser", request.smsdieseluser ?? string.Empty);
            parameters.Add("smsdieselpassword", ResolveSecret(request.smsdieselpassword, existing?.smsdieselpassword));
            // diesel_dispatch_channel and whatsapp_provider take any non-null request string as
            // sent, without checking it against a list. They fall back to NONE and GENERIC_HTTP;
            // the stored values are not consulted.
            parameters.Add("diesel_dispatch_channel", request.diesel_dispatch_channel ?? "NONE");
            parameters.Add("whatsapp_enabled", request.whatsapp_enabled == "Y" ? "Y" : "N");
            parameters.Add("telegram_enabled", request.telegram_enabled == "Y" ? "Y" : "N");
            parameters.Add("whatsapp_provider", request.whatsapp_provider ?? "GENERIC_HTTP");
            parameters.Add("whatsapp_api_url", request.whatsapp_api_url ?? string.Empty);
            parameters.Add("whatsapp_api_token", ResolveSecret(request.whatsapp_api_token, existing?.whatsapp_api_token));
            parameters.Add("whatsapp_phone_number_id", request.whatsapp_phone_number_id ?? string.Empty);
            parameters.Add("whatsapp_business_account_id", request.whatsapp_business_account_id ?? string.Empty);
            // An omitted cost per message resets to 0.3500, even when the stored value differs.
            parameters.Add("whatsapp_cost_per_msg", request.whatsapp_cost_per_msg ?? 0.3500m);
            parameters.Add("AUTOMAILSYSTEM", request.AUTOMAILSYSTEM == "Y" ? "Y" : "N");
            parameters.Add("MAILSERVER", request.MAILSERVER ?? string.Empty);
            // Omitted mail port and protocol fall back to 587 and 0. The protocol is stored as a
            // number without being checked against any set of values.
            parameters.Add("MAILSERVERPORT", request.MAILSERVERPORT ?? 587);
            parameters.Add("MAILSERVERPROTOCOL", request.MAILSERVERPROTOCOL ?? 0);
            parameters.Add("MAILSERVERSSL", request.MAILSERVERSSL == "Y" ? "Y" : "N");
            parameters.Add("MAILSERVERAUTH", request.MAILSERVERAUTH == "Y" ? "Y" : "N");
            parameters.Add("MAILSERVERUSER", request.MAILSERVERUSER ?? string.Empty);
            // The mail password, like the FTP password below, goes through ResolveSecret, while
            // the mail server, user and SSL/auth flags are request-only.
            parameters.Add("MAILSERVERPASS", ResolveSecret(request.MAILSERVERPASS, existing?.MAILSERVERPASS));
            parameters.Add("webdbserver", request.webdbserver ?? string.Empty);
            parameters.Add("senddocauto", request.senddocauto == "Y" ? "Y" : "N");
            parameters.Add("usenewscan", request.usenewscan == "Y" ? "Y" : "N");
            parameters.Add("basescanfolder", request.basescanfolder ?? string.Empty);
            parameters.Add("ftpserver", request.ftpserver ?? string.Empty);
            // An omitted FTP port falls back to 21.
            parameters.Add("ftpport", request.ftpport ?? 21);
            parameters.Add("ftpuser", request.ftpuser ?? string.Empty);
            parameters.Add("ftppassword", ResolveSecret(request.ftppassword, existing?.ftppassword));
            parameters.Add("MISCGLFORCE", request.MISCGLFORCE == "Y" ? "Y" : "N");
            parameters.Add("MISCINVLOADS", request.MISCINVLOADS == "Y" ? "Y" : "N");
            parameters.Add("jobnullqty", request.jobnullqty == "Y" ? "Y" : "N");
            parameters.Add("joborder", request.joborder == "Y" ? "Y" : "N");
            parameters.Add("jobcarddashb", request.jobcarddashb == "Y" ? "Y" : "N");
            // The customer and supplier misc types and the three document prefixes are
            // request-only, so omitted values clear them.
            parameters.Add("CUSTMISCTYPE", request.CUSTMISCTYPE ?? string.Empty);
            parameters.Add("SUPPMISCTYPE", request.SUPPMISCTYPE ?? string.Empty);
            // Omitted stock percentages reset to 0.0. Values are stored unchecked, so a negative
            // percentage or one above 100 is written as sent.
            parameters.Add("STOCKSTDPERC", request.STOCKSTDPERC ?? 0.0m);
            parameters.Add("STOCKDEDPERC", request.STOCKDEDPERC ?? 0.0m);
            parameters.Add("STOCKSPEPERC", request.STOCKSPEPERC ?? 0.0m);
            parameters.Add("JOBCARDPREFIX", request.JOBCARDPREFIX ?? string.Empty);
            parameters.Add("REQUESTPREFIX", request.REQUESTPREFIX ?? string.Empty);
            parameters.Add("ORDERSPREFIX", request.ORDERSPREFIX ?? string.Empty);
            // orderapproval follows the request-only Y/N rule, even though it sits next to the
            // maint_* fields, which keep their stored values when omitted.
            parameters.Add("orderapproval", request.orderapproval == "Y" ? "Y" : "N");
            // maint_* — fall back to the existing row when the request doesn't carry the value.
            parameters.Add("maint_quotation_enabled", ResolveFlagWithFallback(request.maint_quotation_enabled, existing?.maint_quotation_enabled, "N"));
            // A blank policy falls back to the stored value, or to OPTIONAL. A sent value is
            // trimmed and upper-cased first, so " required " becomes REQUIRED.
            var incomingPolicy = string.IsNullOrWhiteSpace(request.maint_quote_policy)
                ? (existing?.maint_quote_policy ?? "OPTIONAL")
                : request.maint_quote_policy.Trim().ToUpperInvariant();
            // Anything outside the three known policies becomes OPTIONAL, so "ALWAYS" becomes
            // OPTIONAL. The stored fallback is not trimmed or upper-cased before this check, so a
            // stored "required" also ends up as OPTIONAL.
            if (incomingPolicy != "OPTIONAL" && incomingPolicy != "REQUIRED" && incomingPolicy != "ABOVE_AMOUNT")
                incomingPolicy = "OPTIONAL";
            parameters.Add("maint_quote_policy", incomingPolicy);
            // Both sides are boxed to object?, so the request amount wins whenever it is non-null.
            // An explicit 0 is stored as 0, and only a missing amount falls back to the stored one
            // and then to 0.00. Nothing here ties the threshold to the ABOVE_AMOUNT policy.
            parameters.Add("maint_quote_threshold_amount",
                (object?)request.maint_quote_threshold_amount ?? (object?)(existing?.maint_quote_threshold_amount ?? 0.00m));
            // The quote approval and invoice balance flags pass Y as the default to
            // ResolveFlagWithFallback, whereas maint_quotation_enabled above passes N.
            parameters.Add("maint_quote_approval_enabled", ResolveFlagWithFallback(request.maint_quote_approval_enabled, existing?.maint_quote_approval_enabled, "Y"));
            parameters.Add("maint_invoice_balance_check",  ResolveFlagWithFallback(request.maint_invoice_balance_check,  existing?.maint_invoice_balance_check,  "Y"));
            parameters.Add("maint_invoice_tolerance_amount",
                (object?)request.maint_invoice_tolerance_amount ?? (object?)(existing?.maint_invoice_tolerance_amount ?? 0.00m));
            // A blank costing method becomes LATEST regardless of the stored value. Other values
            // are trimmed and upper-cased but not checked against a list, so "fifo" is stored as
            // FIFO and any other word is stored too.
            var stockCosting = string.IsNullOrWhiteSpace(request.stock_costing_method) ? "LATEST" : request.stock_costing_method.Trim().ToUpperInvariant();
            parameters.Add("stock_costing_method", stockCosting);
            // A non-blank request flag is trimmed and upper-cased before the Y test, so " y "
            // counts as Y. A blank one keeps the stored value, which must be exactly Y to stay on.
            var tfnEnabled = !string.IsNullOrWhiteSpace(request.tfn_pull_enabled)
                ? (request.tfn_pull_enabled.Trim().ToUpperInvariant() == "Y" ? "Y" : "N")
                : (existing?.tfn_pull_enabled == "Y" ? "Y" : "N");
            // The interval is the request value, then the stored value, then 15 minutes. Values
            // below 1 are raised to 1, so 0 or -10 becomes 1, and there is no upper limit.
            var tfnInterval = request.tfn_pull_interval_minutes ?? existing?.tfn_pull_interval_minutes ?? 15;
            if (tfnInterval < 1) tfnInterval = 1;
            parameters.Add("tfn_pull_enabled", tfnEnabled);
            parameters.Add("tfn_pull_interval_minutes", tfnInterval);
            // AI ingest flag set — Y/N per source. Falls back to existing row's value
            // when the request omits the field.
            parameters.Add("ai_ingest_loads_driver",
                ResolveFlagWithFallback(request.ai_ingest_loads_driver,
                                        existing?.ai_ingest_loads_driver, "N"));
            parameters.Add("ai_ingest_loads_scan_upload",
                ResolveFlagWithFallback(request.ai_ingest_loads_scan_upload,
                                        existing?.ai_ingest_loads_scan_upload, "N"));
            parameters.Add("ai_ingest_loads_subcontractor",
                ResolveFlagWithFallback(request.ai_ingest_loads_subcontractor,
                                        existing?.ai_ingest_loads_subcontractor, "N"));
            parameters.Add("ai_ingest_supp_inv_jobcards",
                ResolveFlagWithFallback(request.ai_ingest_supp_inv_jobcards,
                                        existing?.ai_ingest_supp_inv_jobcards, "N"));
            parameters.Add("ai_ingest_supp_inv_misc",
                ResolveFlagWithFallback(request.ai_ingest_supp_inv_misc,
                                        existing?.ai_ingest_supp_inv_misc, "N"));
            // fuelu2 uses the same inline rules as tfn: a trimmed, case-insensitive Y from the
            // request, else the stored flag. Its interval defaults to 15 and is clamped to at
            // least 1.
            var fu2Enabled = !string.IsNullOrWhiteSpace(request.fuelu2_pull_enabled)
                ? (request.fuelu2_pull_enabled.Trim().ToUpperInvariant() == "Y" ? "Y" : "N")
                : (existing?.fuelu2_pull_enabled == "Y" ? "Y" : "N");
            var fu2Interval = request.fuelu2_pull_interval_minutes ?? existing?.fuelu2_pull_interval_minutes ?? 15;
            if (fu2Interval < 1) fu2Interval = 1;
            parameters.Add("fuelu2_pull_enabled", fu2Enabled);
            parameters.Add("fuelu2_pull_interval_minutes", fu2Interval);

            // Per-source pull config: each source gets its own enabled flag and cadence.
            (string fmsEn, int fmsIv) = ResolvePullConfig(
                request.fms_pull_enabled, request.fms_pull_interval_minutes,
                existing?.fms_pull_enabled, existing?.fms_pull_interval_minutes);
            // ResolvePullConfig receives the request values first and the stored values second,
            // and returns the flag and interval as one pair. The pair is written to the two
            // columns for that source.
            parameters.Add("fms_pull_enabled", fmsEn);
            parameters.Add("fms_pull_interval_minutes", fmsIv);

            (string ppEn, int ppIv) = ResolvePullConfig(
                request.melnezo_pull_enabled, request.melnezo_pull_interval_minutes,
                existing?.melnezo_pull_enabled, existing?.melnezo_pull_interval_minutes);
            parameters.Add("melnezo_pull_enabled", ppEn);
            parameters.Add("melnezo_pull_interval_minutes", ppIv);

            (string tfflEn, int tfflIv) = ResolvePullConfig(
                request.tffl_pull_enabled, request.tffl_pull_interval_minutes,
                existing?.tffl_pull_enabled, existing?.tffl_pull_interval_minutes);
            parameters.Add("tffl_pull_enabled", tfflEn);
            parameters.Add("tffl_pull_interval_minutes", tfflIv);

            (string bbsEn, int bbsIv) = ResolvePullConfig(
                request.bbsoft_pull_enabled, request.bbsoft_pull_interval_minutes,
                existing?.bbsoft_pull_enabled, existing?.bbsoft_pull_interval_minutes);
            parameters.Add("bbsoft_pull_enabled", bbsEn);
            parameters.Add("bbsoft_pull_interval_minutes", bbsIv);

            (string rpsEn, int rpsIv) = ResolvePullConfig(
                request.rps_pull_enabled, request.rps_pull_interval_minutes,
                existing?.rps_pull_enabled, existing?.rps_pull_interval_minutes);
            parameters.Add("rps_pull_enabled", rpsEn);
            parameters.Add("rps_pull_interval_minutes", rpsIv);

            (string depotEn, int depotIv) = ResolvePullConfig(
                request.depotflow_pull_enabled, request.depotflow_pull_interval_minutes,
                existing?.depotflow_pull_enabled, existing?.depotflow_pull_interval_minutes);
            parameters.Add("depotflow_pull_enabled", depotEn);
            parameters.Add("depotflow_pull_interval_minutes", depotIv);

            (string tnEn, int tnIv) = ResolvePullConfig(
                request.tungsten_pull_enabled, request.tungsten_pull_interval_minutes,
                existing?.tungsten_pull_enabled, existing?.tungsten_pull_interval_minutes);
            parameters.Add("tungsten_pull_enabled", tnEn);
            parameters.Add("tungsten_pull_interval_minutes", tnIv);

            // st_diesel and st_washbay repeat the inline form of the tfn rules rather than calling
            // ResolvePullConfig. A sent 0 minutes becomes 1, and an omitted interval with no
            // stored value becomes 15.
            string stDieselEn = !string.IsNullOrWhiteSpace(request.st_diesel_pull_enabled)
                ? (request.st_diesel_pull_enabled.Trim().ToUpperInvariant() == "Y" ? "Y" : "N")
                : (existing?.st_diesel_pull_enabled == "Y" ? "Y" : "N");
            int stDieselIv = request.st_diesel_pull_interval_minutes ?? existing?.st_diesel_pull_interval_minutes ?? 15;
            if (stDieselIv < 1) stDieselIv = 1;
            parameters.Add("st_diesel_pull_enabled", stDieselEn);
            parameters.Add("st_diesel_pull_interval_minutes", stDieselIv);

            string stWashEn = !string.IsNullOrWhiteSpace(request.st_washbay_pull_enabled)
                ? (request.st_washbay_pull_enabled.Trim().ToUpperInvariant() == "Y" ? "Y" : "N")
                : (existing?.st_washbay_pull_enabled == "Y" ? "Y" : "N");
            int stWashIv = request.st_washbay_pull_interval_minutes ?? existing?.st_washbay_pull_interval_minutes ?? 15;
            if (stWashIv < 1) stWashIv = 1;
            parameters.Add("st_washbay_pull_enabled", stWashEn);
            parameters.Add("st_washbay_pull_interval_minutes", stWashIv);

            (string stLoadEn, int stLoadIv) = ResolvePullConfig(
                request.st_load_push_enabled, request.st_load_push_interval_minutes,
                existing?.st_load_push_enabled, existing?.st_load_push_interval_minutes);
            parameters.Add("st_load_push_enabled", stLoadEn);
            parameters.Add("st_load_push_interval_minutes", stLoadIv);

            // ── Master pause across every API source ────────────────────────
            // The individual *_pull_enabled flags are stored separately and are
            // not changed by this switch.
            string disableAll = !string.IsNullOrWhiteSpace(request.disable_all_api_pull)
                ? (request.disable_all_api_pull.Trim().ToUpperInvariant() == "Y" ? "Y" : "N")
                : (existing?.disable_all_api_pull == "Y" ? "Y" : "N");
            // disable_all_api_pull uses the same trimmed Y test on the request and falls back to
            // the stored flag. A stored value other than exactly Y reads as N.
            parameters.Add("disable_all_api_pull", disableAll);

            // The affected-row count is not read. If no row carries the resolved code, for example
            // after the INSERT IGNORE above added nothing, nothing is updated and the method still
            // carries on and reports success.
            await connection.ExecuteAsync(sql, parameters);

            // Sync subgeneralinfo with the cash customer name
            var cashCustomerName = (request.COMPANYNAME ?? existing?.COMPANYNAME ?? string.Empty).Trim();
            // The name is the request's company name or the stored one, trimmed. A blank name
            // skips the cash customer step entirely.
            if (!string.IsNullOrWhiteSpace(cashCustomerName))
            {
                try
                {
                    // Upserts customer number 999999 with a credit limit of 99999999.00 and with
                    // diesel and maintenance allowed. When the insert hits an existing key, CRNAME
                    // is replaced only if it is blank or null, SUBTYPES is reset to 0 and
                    // SUSPENDED to N. The credit limit and the allow flags on that row are left as
                    // they are. Any error is swallowed so the settings save still completes.
                    await connection.ExecuteAsync(@"
                        INSERT INTO subgeneralinfo (
                            CRNUMBER, CRNAME, SUBTYPES, SUSPENDED, DIESELALLOW, CREDITLIMIT, ALLOWMAINTENANCE
                        ) VALUES (
                            '999999', @CrName, 0, 'N', 'Y', 99999999.00, 'Y'
                        )
                        ON DUPLICATE KEY UPDATE
                            CRNAME = CASE WHEN COALESCE(TRIM(CRNAME), '') = '' THEN @CrName ELSE CRNAME END,
                            SUBTYPES = 0,
                            SUSPENDED = 'N'",
                        new { CrName = cashCustomerName });
                }
                catch { }
            }

            // Sync apiservers row APINO=0 (Account 0's credentials)
            try
            {
                // Copies the API url, account and user from the request onto the apiservers row
                // whose apino is 0, using empty strings when omitted and no stored-value fallback.
                // The resolved password and key go with them. If no such row exists the update
                // changes nothing, and errors are swallowed.
                await connection.ExecuteAsync(@"
                    UPDATE apiservers SET
                        apiurl = @apiurl,
                        apiaccount = @apiaccount,
                        apiuser = @apiuser,
                        apipassword = @apipassword,
                        apikey = @apikey
                    WHERE apino = 0",
                    new {
                        apiurl      = request.apiserverurl  ?? string.Empty,
                        apiaccount  = request.apiserveraccount ?? string.Empty,
                        apiuser     = request.apiusername   ?? string.Empty,
                        apipassword = resolvedApiPass,
                        apikey      = resolvedApiKey
                    });
            }
            catch { }

            try
            {
                // The audit entry is keyed by the resolved code. It receives the row read at the
                // start as the before-state (null when the table was empty) and the raw request as
                // the after-state, not the merged values actually written. A null COMPANYNAME
                // appears as an empty string in the message. Failures are ignored, so an audit
                // problem cannot fail the save.
                await _auditService.LogAsync("CompanyInfo", code.ToString(), "UPDATE", HttpContext, existing, request, $"Updated Company Information & System Parameters for '{request.COMPANYNAME}'");
            }
            catch { }

            // Reached whenever the main UPDATE did not throw, regardless of how many rows changed
            // or of failures in the three sync steps above.
            return Ok(new { message = "Company Information & System Parameters updated successfully" });
        }
    }
}
