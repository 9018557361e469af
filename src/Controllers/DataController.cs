/*
 * Declares two plain data classes with public get/set properties and no behavior; nothing here
 * computes, checks or links the values, so whatever code fills an instance decides what each
 * amount holds.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using MySqlConnector;

// ==========================================
// INLINE MODELS
// ==========================================
namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Every amount is a decimal that starts at 0; the two string properties have no initializer,
    /// so they stay null unless assigned.
    /// </summary>
    public class SubBalanceItem
    {
        public string CrNumber { get; set; }
        public string CrName { get; set; }
        public decimal LoadsInvoiced { get; set; }
        public decimal LoadsAllocated { get; set; }
        public decimal LoadsNotInvoiced { get; set; }
        public decimal DieselInvoiced { get; set; }
        public decimal DieselAllocated { get; set; }
        public decimal DieselNotInvoiced { get; set; }
        public decimal WashbayInvoiced { get; set; }
        public decimal WashbayAllocated { get; set; }
        public decimal WashbayNotInvoiced { get; set; }
        public decimal LoadPayments { get; set; }
        public decimal DieselPayments { get; set; }
        public decimal WashbayPayments { get; set; }
        public decimal AllocatedPayment { get; set; }
        public decimal BalanceDue { get; set; }
        public decimal TotalProjected { get; set; }
        public decimal UpfrontCl { get; set; }
        public decimal DieselPerc { get; set; }
        public decimal AvailableDieselCredit { get; set; }
    }

    /// <summary>
    /// Unlike SubBalanceItem, its three strings start as empty, so an unset name is never null.
    /// </summary>
    public class DrilldownLoadDto
    {
        public int LoadconNo { get; set; }
        /// <summary>
        /// Nullable, so an absent date stays null rather than becoming DateTime.MinValue.
        /// </summary>
        public DateTime? OrderDate { get; set; }
        public string ClientName { get; set; } = string.Empty;
        public string SubcontractorName { get; set; } = string.Empty;
        public string ContractName { get; set; } = string.Empty;
        public decimal ClientExclValue { get; set; }
    }
}
