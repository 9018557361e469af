/*
 * Turns a dynamic fleet vehicle record into an anonymous object with trimmed text fields, and
 * reads an auth group from a route tuple.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        /// <summary>
        /// Null text fields become empty strings or fixed sub code and name defaults, and null
        /// groups become 0.
        /// </summary>
        private static object MapFleetVehicle(dynamic v)
        {
            // The trimmed registration is kept next to its normalized form.
            string reg = Convert.ToString(v.RegNo ?? "").Trim();
            return new
            {
                Reg = reg,
                RegNorm = NormalizeReg(reg),
                FleetNo = Convert.ToString(v.FleetNo ?? "").Trim(),
                SubCode = Convert.ToString(v.SubCode ?? "999999").Trim(),
                SubName = Convert.ToString(v.SubName ?? "OWN FLEET").Trim(),
                CostGroup = v.CostGroup != null ? Convert.ToInt32(v.CostGroup) : 0,
                VehGroup = v.VehGroup != null ? Convert.ToInt32(v.VehGroup) : 0
            };
        }

        /// <summary>
        /// Only the tuple's first integer is returned; the other six members are ignored.
        /// </summary>
        private static int RouteAuthGroup((int, string, string, string, string, string, int) route)
        {
            return route.Item1;
        }
    }
}
