/*
 * Records what a failed TFN pull would leave in the database: a diff list of four columns that
 * keeps the stored values, plus a placeholder message in place of a SQL preview.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using System.ComponentModel.DataAnnotations;
using MySqlConnector;
using Dapper;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Auth;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TfnController : ControllerBase
{
    /// <summary>
    /// Overwrites result.FieldDiffs and result.SimulatedSql, and tolerates a null currentRecord
    /// through null-conditional reads.
    /// </summary>
    private static void BuildBaselineDiff(
    TfnTestPullSimulationResult result,
    dynamic? currentRecord,
    string tfnOrderNo)
    {
        var diffs = new List<TfnDatabaseFieldDiff>();

        diffs.Add(CreateDiff(
            "INVOICELITERS",
            "Invoiced Litres",
            currentRecord?.INVOICELITERS,
            null,
            currentRecord?.INVOICELITERS,
            false));

        diffs.Add(CreateDiff(
            "INVOICEAMOUNT",
            "Total Invoice Amount",
            currentRecord?.INVOICEAMOUNT,
            null,
            currentRecord?.INVOICEAMOUNT,
            false));

        // The supplied tfnOrderNo fills both later value slots, so only this row can differ from
        // the stored one.
        diffs.Add(CreateDiff(
            "tfnorderno",
            "TFN Order Number",
            currentRecord?.tfnorderno?.ToString(),
            tfnOrderNo,
            tfnOrderNo,
            false));

        // A missing record or null column reads as "N", while "ERROR" sits between two identical
        // values.
        diffs.Add(CreateDiff(
    "tfnpushed",
    "TFN Sync Status",
    currentRecord?.tfnpushed?.ToString() ?? "N",
    "ERROR",
    currentRecord?.tfnpushed?.ToString() ?? "N",
    false));

        result.FieldDiffs = diffs;
        result.SimulatedSql = "-- TFN API returned an error. No SQL preview generated.";
    }


    /// <summary>
    /// Doubles single quotes, so it's becomes it''s; null or empty input yields "".
    /// </summary>
    private static string EscapeSql(string? input)
    {
        if (string.IsNullOrEmpty(input))
            return "";

        return input.Replace("'", "''");
    }
}
