using MySqlConnector;
using Talnomex.Fleetwise.Classes;

namespace Talnomex.Fleetwise.Services;

/// <summary>
/// The invoice layout texts (company address, bank details, footers, logo) kept per branch in
/// tblInvoiceLayout of the workshop database; branch 0 holds the company-wide texts.
/// </summary>
public class InvoiceLayout
{
    public const string KeyCompanyAddress = "CompanyAddress";
    public const string KeyGlobalBankDetails = "GlobalBankDetails";
    public const string KeyCompanyFooterLeft = "CompanyFooterLeft";
    public const string KeyCompanyFooterRight = "CompanyFooterRight";
    public const string KeyLogoLeftUrl = "LogoLeftUrl";
    public const string OwnerHeaderAddressDefault = "";

    public string LogoLeftUrl { get; private set; } = "";

    /// <summary>The company-wide text stored under the key, or the fallback when there is none.</summary>
    public static string Render(string key, string fallback) => Read(0, key) ?? fallback;

    public static InvoiceLayout LoadForBranch(int branchId) => new() { LogoLeftUrl = Read(branchId, KeyLogoLeftUrl) ?? "" };

    private static string? Read(int branchId, string key)
    {
        using var connection = new MySqlConnection(Sql.ConnectionString);
        connection.Open();
        using var command = new MySqlCommand("SELECT IL_Value FROM tblInvoiceLayout WHERE IL_BranchID = @BranchId AND IL_Key = @Key LIMIT 1", connection);
        command.Parameters.AddWithValue("@BranchId", branchId);
        command.Parameters.AddWithValue("@Key", key);
        return command.ExecuteScalar() as string;
    }
}
