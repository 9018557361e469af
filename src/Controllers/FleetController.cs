/*
 * Save shapes for vehicle makes and for models, which point at a make through MakeId.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class MakeSaveDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Unlike Name, Code has no default, so it is null when omitted.
        /// </summary>
        public string Code { get; set; }
        public bool Suspended { get; set; }
    }

    public class ModelSaveDto
    {
        public int Id { get; set; }
        public int MakeId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; }
        public int CategoryCode { get; set; }
        public bool Suspended { get; set; }
    }
}
