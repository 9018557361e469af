/*
 * Builds sample print-outs for the thermal printer: a fuel tax invoice, a facility parking
 * receipt, a gate exit pass and a shop retail invoice. Each action loads company details from the
 * cloud repository, and all except the shop invoice also load the settings of depot 1. It then
 * fills a model with fixed sample values and passes it to ThermalSlipGenerator. The three
 * gate-related actions also build an EXIT verification string, render it as QR bytes, and return
 * the text, payload, base64 image and validity time together. None of the actions writes anything
 * back to the repository.
 */
using Microsoft.AspNetCore.Mvc;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Data;

namespace JALRODEX.Terminal.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class SlipsController : ControllerBase
{
    private readonly CloudRepository _cloudRepo;

    public SlipsController(CloudRepository cloudRepo)
    {
        _cloudRepo = cloudRepo;
    }

    [HttpGet("sample-fuel-invoice")]
    public async Task<ActionResult> GetSampleFuelInvoice()
    {
        var company = await _cloudRepo.GetCompanyInfoAsync();
        var depot = await _cloudRepo.GetDepotSettingsAsync(1);
        // The exit window starts when the request arrives, in local time. With a 30-minute grace
        // period at 14:10, the pass is valid until 14:40, which is the value qrValidUntil reports.
        var gateExitExpiry = DateTime.Now.AddMinutes(depot.GateClearanceGraceMins);

        // The sample amounts are consistent with each other: InvoiceAmount equals liters times
        // price, 948.20 × 22.00 = 20860.40.
        var mockFuelOrder = new FuelOrder
        {
            OrderNo = 434414,
            StSubOrderNo = 89201,
            HorseRegNo = "CA 482-910",
            FleetNo = "SMP-044",
            DriverName = "J. Doe",
            SubCode = "SMP001",
            SubName = "Sample Haulage",
            InvoiceNumber = "2026100501",
            CompletedLiters = 948.20m,
            InvoicePrice = 22.00m,
            InvoiceAmount = 20860.40m,
            CompletedAttendant = "T. Smith",
            OdoReading = 348120
        };

        var asciiSlip = ThermalSlipGenerator.GenerateFuelTaxInvoice(company, mockFuelOrder, depot, true, gateExitExpiry);
        // The QR payload is pipe-separated: a fixed EXIT tag, the registration, the expiry as a
        // 12-digit yyyyMMddHHmm stamp, and a trailing token. The same expiry value feeds the slip,
        // so the printed time and the QR time agree.
        var verificationData = $"EXIT|{mockFuelOrder.HorseRegNo}|{gateExitExpiry:yyyyMMddHHmm}|SEC8841";
        var qrBytes = ThermalSlipGenerator.GenerateQrCodeBytes(verificationData);

        // The QR bytes are base64-encoded so the image can travel inside the JSON body next to the
        // text slip.
        return Ok(new
        {
            asciiSlip,
            qrVerificationCode = verificationData,
            qrImageBase64 = Convert.ToBase64String(qrBytes),
            qrValidUntil = gateExitExpiry.ToString("HH:mm")
        });
    }

    [HttpGet("sample-facility-receipt")]
    public async Task<ActionResult> GetSampleFacilityReceipt()
    {
        var company = await _cloudRepo.GetCompanyInfoAsync();
        var depot = await _cloudRepo.GetDepotSettingsAsync(1);
        var gateExitExpiry = DateTime.Now.AddMinutes(depot.GateClearanceGraceMins);

        // BillableHours is set to 4.0 directly rather than worked out from the arrival and
        // departure times. The fee follows from it: a Tier1HourlyRate of 25 gives 4.0 × 25 =
        // 100.0, and the tier text shows the same rate.
        var visit = new YardVisit
        {
            VisitId = 102,
            VehicleReg = "ND 931-204",
            DriverName = "M. Brown",
            TransporterName = "Transit Freight Co",
            Purpose = VisitPurpose.Parking,
            ArrivalTime = DateTime.Now.AddHours(-3.5),
            DepartureTime = DateTime.Now,
            BillableHours = 4.0m,
            AppliedRateTier = $"Tier 1 Hourly (4.0 hrs @ R{depot.Tier1HourlyRate}/hr)",
            FacilityFee = 4.0m * depot.Tier1HourlyRate,
            PaymentMethod = "SPEEDPOINT CARD",
            ReceiptNumber = $"REC{DateTime.Now:yyyyMMddHHmmss}",
            ExitValidUntil = gateExitExpiry
        };

        var asciiReceipt = ThermalSlipGenerator.GenerateFacilityReceipt(company, depot, visit);
        // Unlike the other two gate-related actions, the trailing token here comes from the
        // visit's SecurityToken, which this sample leaves at its default.
        var verificationData = $"EXIT|{visit.VehicleReg}|{gateExitExpiry:yyyyMMddHHmm}|{visit.SecurityToken}";
        var qrBytes = ThermalSlipGenerator.GenerateQrCodeBytes(verificationData);

        return Ok(new
        {
            asciiReceipt,
            qrVerificationCode = verificationData,
            qrImageBase64 = Convert.ToBase64String(qrBytes),
            qrValidUntil = gateExitExpiry.ToString("HH:mm")
        });
    }

    [HttpGet("gate-pass")]
    public async Task<ActionResult> GetGatePass([FromQuery] string vehicleReg = "CA 482-910")
    {
        var company = await _cloudRepo.GetCompanyInfoAsync();
        var depot = await _cloudRepo.GetDepotSettingsAsync(1);
        var gateExitExpiry = DateTime.Now.AddMinutes(depot.GateClearanceGraceMins);

        // The registration is upper-cased for both the slip and the QR payload, so a query of ca
        // 482-910 prints and encodes CA 482-910. When the query is omitted, the default
        // registration is used.
        var asciiGatePass = ThermalSlipGenerator.GenerateGateExitPass(company, depot, vehicleReg.ToUpperInvariant(), gateExitExpiry);
        var verificationData = $"EXIT|{vehicleReg.ToUpperInvariant()}|{gateExitExpiry:yyyyMMddHHmm}|SEC8841";
        var qrBytes = ThermalSlipGenerator.GenerateQrCodeBytes(verificationData);

        return Ok(new
        {
            asciiSlip = asciiGatePass,
            qrVerificationCode = verificationData,
            qrImageBase64 = Convert.ToBase64String(qrBytes),
            qrValidUntil = gateExitExpiry.ToString("HH:mm")
        });
    }

    [HttpGet("sample-shop-invoice")]
    public async Task<ActionResult> GetSampleShopInvoice()
    {
        var company = await _cloudRepo.GetCompanyInfoAsync();

        var sale = new ShopSale
        {
            SaleId = 1004,
            InvoiceNumber = $"SHP-{DateTime.Now:yyyyMMdd}-0042",
            SaleDate = DateTime.Now,
            PaymentMode = "DEBTOR",
            DebtorCode = "SMP001",
            DebtorName = "Sample Haulage (Pty) Ltd",
            VehicleReg = "CA 482-910",
            PurchaseOrder = "PO-88291",
            Items = new List<ShopCartItem>
            {
                new ShopCartItem { Product = new ShopProduct { StockCode = "OIL-15W40-20L", Description = "Engine Oil 15W40 (20L Drum)", UnitPriceExcl = 1050.00m }, Quantity = 2m },
                new ShopCartItem { Product = new ShopProduct { StockCode = "ADBLUE-10L", Description = "AdBlue / DEF Fluid (10L)", UnitPriceExcl = 195.00m }, Quantity = 4m },
                new ShopCartItem { Product = new ShopProduct { StockCode = "STRAP-RATCHET-9M", Description = "Cargo Ratchet Strap 50mm x 9m", UnitPriceExcl = 210.00m }, Quantity = 2m }
            }
        };
        
        // The totals are filled in after the items exist because they are summed from each line's
        // LineTotalExcl and LineVat. If LineTotalExcl is unit price times quantity, the excl
        // subtotal is 2100 + 780 + 420 = 3300.00.
        sale.SubTotalExcl = sale.Items.Sum(i => i.LineTotalExcl);
        sale.VatAmount = sale.Items.Sum(i => i.LineVat);
        sale.TotalAmountIncl = sale.SubTotalExcl + sale.VatAmount;

        var ascii = ThermalSlipGenerator.GenerateShopRetailInvoice(company, sale);
        // Only the slip text and a summary are returned here, with no QR data, unlike the
        // gate-related actions.
        return Ok(new
        {
            asciiSlip = ascii,
            invoiceNumber = sale.InvoiceNumber,
            totalIncl = sale.TotalAmountIncl,
            itemCount = sale.Items.Count
        });
    }
}
