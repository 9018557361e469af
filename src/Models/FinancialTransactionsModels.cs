/*
 * Declares plain data shapes for financial transaction reporting. They hold a flat set of grand
 * and per-category totals, a nested breakdown that runs from system to transaction type to single
 * transaction rows, and option rows for period and system filters. The classes carry no logic, so
 * every figure is whatever the filling code assigns. SystemTypeTotalsDto owns a list of
 * TransactionTypeTotalsDto, which owns a list of AuditTransactionDetailDto, so the whole tree
 * travels as one object. String and list properties start initialised, so a new instance holds
 * empty values rather than null for them.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// DTO for financial totals summary by category
    /// </summary>
    public class FinancialTotalsSummaryDto
    {
        // Grand Total by Category
        public decimal GrandTotalExcl { get; set; }
        /// <summary>
        /// Excl, Vat and Incl are three separate settable values. Nothing here keeps Incl equal to
        /// Excl plus Vat, so whoever fills the object must set all three together.
        /// </summary>
        public decimal GrandTotalVat { get; set; }
        public decimal GrandTotalIncl { get; set; }
        /// <summary>
        /// Counts are int while amounts are decimal, which keeps money sums free of binary
        /// floating-point rounding. A count of 0 looks the same whether no rows matched or the
        /// value was never set.
        /// </summary>
        public int GrandTotalCount { get; set; }

        // Debtors (Accounts Receivable) - Moves money to Debtors area
        public decimal DebtorsTotalExcl { get; set; }
        public decimal DebtorsTotalVat { get; set; }
        public decimal DebtorsTotalIncl { get; set; }
        /// <summary>
        /// Each area and subcategory repeats the same four-field pattern of Excl, Vat, Incl and
        /// Count, so adding a new category means adding all four.
        /// </summary>
        public int DebtorsTotalCount { get; set; }

        // Debtors Subcategories
        public decimal CustomerInvoicesExcl { get; set; }
        public decimal CustomerInvoicesVat { get; set; }
        public decimal CustomerInvoicesIncl { get; set; }
        public int CustomerInvoicesCount { get; set; }

        public decimal CustomerCreditNotesExcl { get; set; }
        public decimal CustomerCreditNotesVat { get; set; }
        public decimal CustomerCreditNotesIncl { get; set; }
        public int CustomerCreditNotesCount { get; set; }

        public decimal CustomerDebitNotesExcl { get; set; }
        public decimal CustomerDebitNotesVat { get; set; }
        public decimal CustomerDebitNotesIncl { get; set; }
        public int CustomerDebitNotesCount { get; set; }

        public decimal CustomerPaymentsExcl { get; set; }
        public decimal CustomerPaymentsVat { get; set; }
        public decimal CustomerPaymentsIncl { get; set; }
        public int CustomerPaymentsCount { get; set; }

        public decimal CustomerDiscountsExcl { get; set; }
        public decimal CustomerDiscountsVat { get; set; }
        public decimal CustomerDiscountsIncl { get; set; }
        public int CustomerDiscountsCount { get; set; }

        /// <summary>
        /// Net sales carry only Excl and Incl figures, with no VAT or count field, unlike the
        /// subcategory blocks above it.
        /// </summary>
        public decimal CustomerNetSalesExcl { get; set; }
        public decimal CustomerNetSalesIncl { get; set; }

        // Creditors (Accounts Payable) - Moves money to Creditors area
        public decimal CreditorsTotalExcl { get; set; }
        public decimal CreditorsTotalVat { get; set; }
        public decimal CreditorsTotalIncl { get; set; }
        public int CreditorsTotalCount { get; set; }

        // Creditors Subcategories
        public decimal SupplierInvoicesExcl { get; set; }
        public decimal SupplierInvoicesVat { get; set; }
        public decimal SupplierInvoicesIncl { get; set; }
        public int SupplierInvoicesCount { get; set; }

        public decimal SupplierCreditNotesExcl { get; set; }
        public decimal SupplierCreditNotesVat { get; set; }
        public decimal SupplierCreditNotesIncl { get; set; }
        public int SupplierCreditNotesCount { get; set; }

        public decimal SupplierDebitNotesExcl { get; set; }
        public decimal SupplierDebitNotesVat { get; set; }
        public decimal SupplierDebitNotesIncl { get; set; }
        public int SupplierDebitNotesCount { get; set; }

        public decimal SupplierPaymentsExcl { get; set; }
        public decimal SupplierPaymentsVat { get; set; }
        public decimal SupplierPaymentsIncl { get; set; }
        public int SupplierPaymentsCount { get; set; }

        public decimal SupplierDiscountsExcl { get; set; }
        public decimal SupplierDiscountsVat { get; set; }
        public decimal SupplierDiscountsIncl { get; set; }
        public int SupplierDiscountsCount { get; set; }
        /// <summary>
        /// As on the customer side, net expenses have only Excl and Incl values and no VAT or
        /// count.
        /// </summary>
        public decimal SupplierNetExpensesExcl { get; set; }
        public decimal SupplierNetExpensesIncl { get; set; }

        // Total Invoices (Customer + Supplier combined)
        public decimal TotalInvoicesExcl { get; set; }
        public decimal TotalInvoicesIncl { get; set; }
        /// <summary>
        /// The combined customer-plus-supplier blocks below drop the VAT field and keep only Excl,
        /// Incl and Count.
        /// </summary>
        public int TotalInvoicesCount { get; set; }

        // Credit Notes (Customer + Supplier combined)
        public decimal TotalCreditNotesExcl { get; set; }
        public decimal TotalCreditNotesIncl { get; set; }
        public int TotalCreditNotesCount { get; set; }

        // Debit Notes (Customer + Supplier combined)
        public decimal TotalDebitNotesExcl { get; set; }
        public decimal TotalDebitNotesIncl { get; set; }
        public int TotalDebitNotesCount { get; set; }

        // Payments (Customer + Supplier combined)
        public decimal TotalPaymentsExcl { get; set; }
        public decimal TotalPaymentsIncl { get; set; }
        public int TotalPaymentsCount { get; set; }

        // Discounts (Customer + Supplier combined)
        public decimal TotalDiscountsExcl { get; set; }
        public decimal TotalDiscountsIncl { get; set; }
        public int TotalDiscountsCount { get; set; }

        // Transaction Counts
        public int AuditTransCount { get; set; }
        /// <summary>
        /// AuditTransCount and UnallTransCount pair with the 'AUDIT' and 'UNALL' values that
        /// AuditTransactionDetailDto.Source can hold.
        /// </summary>
        public int UnallTransCount { get; set; }
        public int SystemsCount { get; set; }
    }

    /// <summary>
    /// DTO for system-type grouped totals
    /// </summary>
    public class SystemTypeTotalsDto
    {
        /// <summary>
        /// SystemNo is the numeric key of the system group, and the name and section are text
        /// copies that default to empty.
        /// </summary>
        public int SystemNo { get; set; }
        public string SystemName { get; set; } = string.Empty;
        public string SystemSection { get; set; } = string.Empty;
        
        // System Totals
        public decimal SubtotalExcl { get; set; }
        public decimal SubtotalVat { get; set; }
        public decimal SubtotalIncl { get; set; }
        public int TotalCount { get; set; }
        public int AuditCount { get; set; }
        /// <summary>
        /// TotalCount, AuditCount and UnallCount are stored independently. Nothing checks that the
        /// two source counts add up to the total.
        /// </summary>
        public int UnallCount { get; set; }

        // Subcategory: Debtors (Total Sales minus Credit Notes)
        public decimal CustomerSubtotalExcl { get; set; }
        public decimal CustomerSubtotalVat { get; set; }
        public decimal CustomerSubtotalIncl { get; set; }
        public int CustomerCount { get; set; }
        public decimal CustomerNetSalesExcl { get; set; }
        public decimal CustomerNetSalesIncl { get; set; }

        // Subcategory: Creditors (Total Expenses minus Credit Notes)
        public decimal SupplierSubtotalExcl { get; set; }
        public decimal SupplierSubtotalVat { get; set; }
        public decimal SupplierSubtotalIncl { get; set; }
        public int SupplierCount { get; set; }
        public decimal SupplierNetExpensesExcl { get; set; }
        public decimal SupplierNetExpensesIncl { get; set; }
        
        // Transactions grouped by Type (JTT/INV/CRN/JTP/etc)
        public List<TransactionTypeTotalsDto> TransactionTypes { get; set; } = new();
    }

    /// <summary>
    /// DTO for transaction type group within a system
    /// </summary>
    public class TransactionTypeTotalsDto
    {
        /// <summary>
        /// TranType keys each group within a system, and its Transactions list holds the rows
        /// counted in Count.
        /// </summary>
        public string TranType { get; set; } = string.Empty; // e.g., 'JTT', 'INV', 'CRN', 'JTP'
        public string TranTypeName { get; set; } = string.Empty; // e.g., 'Job Costing Transaction'
        /// <summary>
        /// Category and DocType are free strings, not enums, so grouping or filtering on them
        /// depends on the exact spelling and case the filler uses.
        /// </summary>
        public string Category { get; set; } = string.Empty; // 'Debtors', 'Creditors', 'Transactions', 'Discounts'
        public string DocType { get; set; } = string.Empty; // 'Invoice', 'Credit Note', 'Debit Note', 'Payment'
        public int Count { get; set; }
        public int AuditCount { get; set; }
        public int UnallCount { get; set; }
        public decimal TotalExcl { get; set; }
        public decimal TotalVat { get; set; }
        public decimal TotalIncl { get; set; }
        
        /// <summary>
        /// The list starts empty, so a type group can report counts and totals without carrying any
        /// detail rows.
        /// </summary>
        public List<AuditTransactionDetailDto> Transactions { get; set; } = new();
    }

    /// <summary>
    /// DTO for individual transaction details
    /// </summary>
    public class AuditTransactionDetailDto
    {
        /// <summary>
        /// A row created without setting Source reports as AUDIT, so rows from the other source
        /// have to set 'UNALL' explicitly.
        /// </summary>
        public string Source { get; set; } = "AUDIT"; // 'AUDIT' or 'UNALL'
        public string TranType { get; set; } = string.Empty;
        public string TranTypeName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty; // 'Debtors', 'Creditors', 'Transactions', 'Discounts'
        public string DocType { get; set; } = string.Empty; // 'Invoice', 'Credit Note', 'Debit Note', 'Payment'
        public string TranNo { get; set; } = string.Empty;
        public int AutoNo { get; set; }
        /// <summary>
        /// TranDate is nullable, so rows without a date keep null here rather than a default
        /// DateTime.
        /// </summary>
        public DateTime? TranDate { get; set; }
        public int Period { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public decimal Subtotal { get; set; }
        public decimal VatAmount { get; set; }
        public decimal TotalIncl { get; set; }
        /// <summary>
        /// Debit and credit amounts sit alongside Subtotal, VatAmount and TotalIncl, and no code
        /// here derives one set from the other.
        /// </summary>
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public int SystemType { get; set; }
        public string SystemName { get; set; } = string.Empty;
        /// <summary>
        /// These three strings are nullable, unlike the other text fields, so readers must allow
        /// for null as well as empty.
        /// </summary>
        public string? LinkedInvNo { get; set; }
        public string? Reason { get; set; }
        public string? TranUser { get; set; }
    }

    /// <summary>
    /// DTO for period option
    /// </summary>
    public class FinancialPeriodOptionDto
    {
        public int Period { get; set; }
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// MinDate and MaxDate are nullable, so a period with no dated transactions can leave both
        /// null.
        /// </summary>
        public DateTime? MinDate { get; set; }
        public DateTime? MaxDate { get; set; }
        public int TransactionCount { get; set; }
        /// <summary>
        /// IsCurrentPeriod defaults to false, so only options the filler marks are flagged as
        /// current.
        /// </summary>
        public bool IsCurrentPeriod { get; set; }
    }

    /// <summary>
    /// DTO for system option
    /// </summary>
    public class SystemOptionDto
    {
        public int SystemNo { get; set; }
        public string Description { get; set; } = string.Empty;
        public string SystemSection { get; set; } = string.Empty;
        /// <summary>
        /// TransactionCount is a plain stored number, not computed from any list.
        /// </summary>
        public int TransactionCount { get; set; }
    }
}
