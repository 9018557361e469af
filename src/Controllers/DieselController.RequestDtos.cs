/*
 * Request bodies for the diesel controller: order numbers to export with the exporting user, and
 * optional operational fields for one order.
 */
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class DieselController : ControllerBase
    {
    }

    public class PastelExportRequestDto
    {
        /// <summary>
        /// Starts as an empty list, so a body that omits it still gives a non-null list.
        /// </summary>
        public List<int> OrderNumbers { get; set; } = new();
        /// <summary>
        /// Stays "SYSTEM" when the body leaves the user out.
        /// </summary>
        public string ExportUser { get; set; } = "SYSTEM";
    }

    // ====================================================
    // UPDATE OPERATIONAL DETAILS
    // ====================================================
    public class UpdateOrderOperationalDetailsRequestDto
    {
        public int? FuelFullType { get; set; }

        public string? DocketNo { get; set; }

        public int? OdoReading { get; set; }

        public string? DriverNumber { get; set; }
    }
}
