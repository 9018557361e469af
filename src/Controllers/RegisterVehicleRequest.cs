/*
 * Plain data holder for a vehicle registration, with four settable properties and no behavior of
 * its own.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Repositories;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class RegisterVehicleRequest
    {
        public string FleetNo { get; set; }
        /// <summary>
        /// Starts as an empty string, unlike FleetNo and SubCode, which stay null until assigned.
        /// </summary>
        public string RegNo { get; set; } = string.Empty;
        public string SubCode { get; set; }
        public int DepotCode { get; set; }
    }

}
