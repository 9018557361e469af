/*
 * Plain data models for shop sales. A product stores its price excluding VAT and works out the
 * VAT-inclusive price from its own VatRate. A cart item works out its line totals from its product
 * and quantity. A sale holds its cart items and payment details. The sale's subtotal, VAT and
 * total are plain settable properties; nothing here adds them up from Items.
 */
using System;
using System.Collections.Generic;

namespace JALRODEX.Terminal.Core.Models
{
    public class ShopProduct
    {
        public string StockCode { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Department { get; set; } = "Oils";
        public string Barcode { get; set; } = string.Empty;
        public decimal UnitPriceExcl { get; set; }
        /// <summary>
        /// Rounds with Math.Round's default banker's rounding (ToEven). For example, 10.00 excl at
        /// 0.15 gives 11.50.
        /// </summary>
        public decimal UnitPriceIncl => Math.Round(UnitPriceExcl * (1 + VatRate), 2);
        public decimal VatRate { get; set; } = 0.15m;
        public decimal StockOnHand { get; set; }
        public string UnitOfMeasure { get; set; } = "Each";
    }

    public class ShopCartItem
    {
        public ShopProduct Product { get; set; } = new ShopProduct();
        public decimal Quantity { get; set; } = 1.0m;
        /// <summary>
        /// Each line is rounded on its own, so LineTotalIncl can differ by a cent from
        /// UnitPriceIncl times Quantity. For example, 19.99 x 3 = 59.97, VAT 8.9955 rounds to 9.00,
        /// and the total incl is 68.97.
        /// </summary>
        public decimal LineTotalExcl => Math.Round(Product.UnitPriceExcl * Quantity, 2);
        public decimal LineVat => Math.Round(LineTotalExcl * Product.VatRate, 2);
        public decimal LineTotalIncl => LineTotalExcl + LineVat;
    }

    public class ShopSale
    {
        public int SaleId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public DateTime SaleDate { get; set; } = DateTime.Now;
        public string? DebtorCode { get; set; }
        public string? DebtorName { get; set; }
        public string? VehicleReg { get; set; }
        public string? PurchaseOrder { get; set; }
        public List<ShopCartItem> Items { get; set; } = new List<ShopCartItem>();
        public string PaymentMode { get; set; } = "CASH";
        public decimal CashTendered { get; set; }
        /// <summary>
        /// Never negative: returns 0 unless CashTendered is above the stored TotalAmountIncl, so
        /// that total must be set before this reads correctly.
        /// </summary>
        public decimal ChangeDue => CashTendered > TotalAmountIncl ? CashTendered - TotalAmountIncl : 0;
        public bool CashDrawerKicked { get; set; } = true;
        public decimal SubTotalExcl { get; set; }
        public decimal VatAmount { get; set; }
        public decimal TotalAmountIncl { get; set; }
    }
}
