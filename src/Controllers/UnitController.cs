/*
 * Data shapes for vehicle units and axle types: UnitDto is a read view with its configured axles,
 * UnitSaveDto carries edits including an optional base64 picture and axle type ids, and
 * UnitAxleAddDto names one axle type to attach.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using Dapper;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class AxleMassSaveDto
    {
        public int Id { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal MaxLoad { get; set; }
        public bool Suspended { get; set; }
    }

    public class UnitDto
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Gcm { get; set; }
        /// <summary>
        /// A stored count held apart from ConfiguredAxles; nothing in these classes ties the two
        /// together.
        /// </summary>
        public int AxleCount { get; set; }
        public decimal TotalAxleCapacity { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        /// <summary>
        /// Has no default, so it is null when no picture is set.
        /// </summary>
        public string PictureBase64 { get; set; }
        public List<UnitAxleDto> ConfiguredAxles { get; set; } = new();
    }

    public class UnitAxleDto
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public int AxleTypeId { get; set; }
        public string AxleDescription { get; set; } = string.Empty;
        public decimal MaxLoad { get; set; }
    }

    public class UnitSaveDto
    {
        public int Id { get; set; }
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// A save request that omits Type gets 1.
        /// </summary>
        public int Type { get; set; } = 1;
        public decimal Gcm { get; set; }
        public int AxleCount { get; set; }
        public string PictureBase64 { get; set; }
        /// <summary>
        /// Kept as a separate flag beside PictureBase64, so a request can ask for removal without
        /// sending any picture data.
        /// </summary>
        public bool RemovePicture { get; set; }
        public List<int> AxleTypeIds { get; set; }
    }

    public class UnitAxleAddDto
    {
        public int AxleTypeId { get; set; }
    }
}
