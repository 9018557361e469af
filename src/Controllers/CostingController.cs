/*
 * Data shapes for costing lookups and cost groups; a cost group save carries its header fields
 * plus a list of detail rows, each keyed by fleet, value and system type with a GL code.
 */
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class SimpleLookupDto
    {
        public int Code { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool Suspended { get; set; }
    }

    /// <summary>
    /// Same fields as SimpleLookupDto minus the Suspended flag.
    /// </summary>
    public class CostingGroupLookupItemDto
    {
        public int Code { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    public class CostingGroupGlAccountDto
    {
        public string GlCode { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    public class CostGroupSaveDto
    {
        public int Code { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool Suspended { get; set; }
        /// <summary>
        /// Has no initializer, so it is null when omitted from a request.
        /// </summary>
        public List<CostGroupDetailItemDto> Details { get; set; }
    }

    public class CostGroupDetailItemDto
    {
        /// <summary>
        /// The defaults of 1, 3 and 9000 apply to any of these fields a request leaves out.
        /// </summary>
        public int FleetType { get; set; } = 1;
        public int ValueType { get; set; } = 3;
        public int SystemType { get; set; } = 9000;
        public string GlCode { get; set; } = string.Empty;
    }

    public class CostGroupDetailSaveDto
    {
        public int FleetType { get; set; } = 1;
        public int ValueType { get; set; } = 3;
        public int SystemType { get; set; } = 9000;
        public string GlCode { get; set; } = string.Empty;
        /// <summary>
        /// These nullable fields travel beside the current key values, so one request can hold both
        /// sets; each is null when not sent.
        /// </summary>
        public int? OldFleetType { get; set; }
        public int? OldValueType { get; set; }
        public int? OldSystemType { get; set; }
    }
}
