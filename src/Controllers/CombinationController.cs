/*
 * Plain data shapes for truck-and-trailer combinations: CombinationDto is a read view with totals
 * and trailer details, CombinationTrailerDto describes one linked trailer, and the add and save
 * shapes carry only unit ids.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using Dapper;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class CombinationDto
    {
        public int Id { get; set; }
        public int TruckUnitId { get; set; }
        public string CombinationName { get; set; } = string.Empty;
        public decimal LegalGcm { get; set; }
        public int TruckAxles { get; set; }
        public int TotalAxles { get; set; }
        public decimal TotalAxleCapacity { get; set; }
        public string TruckDescription { get; set; } = string.Empty;
        /// <summary>
        /// Nullable because trailer slot A may be empty; the matching axle count and description
        /// then keep their defaults of 0 and empty.
        /// </summary>
        public int? TrailerAId { get; set; }
        public int TrailerAAxles { get; set; }
        public string TrailerADescription { get; set; } = string.Empty;
        public int? TrailerBId { get; set; }
        public int TrailerBAxles { get; set; }
        public string TrailerBDescription { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so readers can iterate without a null check.
        /// </summary>
        public List<CombinationTrailerDto> Trailers { get; set; } = new();
    }

    public class CombinationTrailerDto
    {
        public int Id { get; set; }
        public int CombinationId { get; set; }
        public int TrailerUnitId { get; set; }
        public int TrailerType { get; set; }
        public string TrailerDescription { get; set; } = string.Empty;
        public int AxleCount { get; set; }
    }

    public class CombinationTrailerAddDto
    {
        public int TrailerUnitId { get; set; }
    }

    public class CombinationSaveDto
    {
        public int Id { get; set; }
        public int TruckUnitId { get; set; }
        public decimal LegalGcm { get; set; }
        public int? TrailerAId { get; set; }
        public int? TrailerBId { get; set; }
        /// <summary>
        /// Has no initializer, so it is null when a request leaves it out, and it is kept apart
        /// from the fixed A and B slots.
        /// </summary>
        public List<int> TrailerUnitIds { get; set; }
    }
}
