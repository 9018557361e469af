/*
 * Lists the scanned document records attached to one entity by choosing a scan table from a
 * numeric entity type and mapping each matching row to a DocumentAttachmentDto. Types 1, 3, 5 and
 * 6 each read their own table, filtered by that table's key column, with the highest AUTONO first.
 * Any other type, or a type 1 key that is not an integer, yields an empty list rather than an
 * error. File contents are never read; the reported size comes from the database.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dapper;
using FluentFTP;
using MySqlConnector;
using Polly;
using Polly.Extensions.Http;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class FtpDocumentStoreService : IFtpDocumentStoreService
    {
        /// <summary>
        /// Returns an empty, non-null sequence when nothing matches, so callers can enumerate the
        /// result without a null check.
        /// </summary>
        public async Task<IEnumerable<DocumentAttachmentDto>> GetEntityDocumentsAsync(int entityType, string entityKey)
        {
            // The connection is disposed when the method returns, after every query for the chosen
            // case has been read into results.
            using var connection = _dbConnectionFactory.CreateConnection();
            var results = new List<DocumentAttachmentDto>();

            // Each case repeats the same mapping, so a change to DocumentAttachmentDto has to be
            // made in all four branches.
            switch (entityType)
            {
                case 1:
                    // The load key column is numeric, so a key such as "ABC" skips the query and
                    // the method returns an empty list.
                    if (int.TryParse(entityKey, out int loadNo))
                    {
                        // LENGTH(FILENAME) is the byte length of the FILENAME value as MySQL
                        // computes it, aliased to FileSize for the mapping below.
                        var loadDocs = await connection.QueryAsync(@"SELECT AUTONO, SCANTYPE, LOADCONNO, SCANDATE, FILEDISPLAYNAME, LENGTH(FILENAME) AS FileSize FROM SCANCSLOADS WHERE LOADCONNO = @LoadNo ORDER BY AUTONO DESC", new { LoadNo = loadNo });
                        foreach (var r in loadDocs)
                        {
                            // A null SCANTYPE falls back to the requested entity type, a null
                            // SCANDATE stays null, and a null size becomes 0. A null display name
                            // becomes a generated one: for load 1234 it is "Load_1234.pdf".
                            results.Add(new DocumentAttachmentDto
                            {
                                AutoNo = Convert.ToInt32(r.AUTONO),
                                ScanType = r.SCANTYPE != null ? Convert.ToInt32(r.SCANTYPE) : entityType,
                                EntityKey = Convert.ToString(r.LOADCONNO),
                                FileDisplayName = Convert.ToString(r.FILEDISPLAYNAME ?? string.Format("Load_{0}.pdf", r.LOADCONNO)),
                                ScanDate = r.SCANDATE != null ? Convert.ToDateTime(r.SCANDATE) : null,
                                FileSize = r.FileSize != null ? Convert.ToInt64(r.FileSize) : 0L
                            });
                        }
                    }
                    break;

                case 3:
                    // The driver key is passed through as a string with no parsing; a missing
                    // display name becomes "Driver_" plus EMPCODE plus ".pdf".
                    var driverDocs = await connection.QueryAsync(@"SELECT AUTONO, SCANTYPE, EMPCODE, SCANDATE, FILEDISPLAYNAME, LENGTH(FILENAME) AS FileSize FROM SCANCSDRIVERS WHERE EMPCODE = @EmpCode ORDER BY AUTONO DESC", new { EmpCode = entityKey });
                    foreach (var r in driverDocs)
                    {
                        results.Add(new DocumentAttachmentDto
                        {
                            AutoNo = Convert.ToInt32(r.AUTONO),
                            ScanType = r.SCANTYPE != null ? Convert.ToInt32(r.SCANTYPE) : entityType,
                            EntityKey = Convert.ToString(r.EMPCODE),
                            FileDisplayName = Convert.ToString(r.FILEDISPLAYNAME ?? string.Format("Driver_{0}.pdf", r.EMPCODE)),
                            ScanDate = r.SCANDATE != null ? Convert.ToDateTime(r.SCANDATE) : null,
                            FileSize = r.FileSize != null ? Convert.ToInt64(r.FileSize) : 0L
                        });
                    }
                    break;

                case 5:
                    // The fallback display name here is "Sub_" plus SUBCODE plus ".pdf".
                    var subDocs = await connection.QueryAsync(@"SELECT AUTONO, SCANTYPE, SUBCODE, SCANDATE, FILEDISPLAYNAME, LENGTH(FILENAME) AS FileSize FROM SCANCSSUBS WHERE SUBCODE = @SubCode ORDER BY AUTONO DESC", new { SubCode = entityKey });
                    foreach (var r in subDocs)
                    {
                        results.Add(new DocumentAttachmentDto
                        {
                            AutoNo = Convert.ToInt32(r.AUTONO),
                            ScanType = r.SCANTYPE != null ? Convert.ToInt32(r.SCANTYPE) : entityType,
                            EntityKey = Convert.ToString(r.SUBCODE),
                            FileDisplayName = Convert.ToString(r.FILEDISPLAYNAME ?? string.Format("Sub_{0}.pdf", r.SUBCODE)),
                            ScanDate = r.SCANDATE != null ? Convert.ToDateTime(r.SCANDATE) : null,
                            FileSize = r.FileSize != null ? Convert.ToInt64(r.FileSize) : 0L
                        });
                    }
                    break;

                case 6:
                    // For vehicles the registration number is the key, and the fallback display
                    // name is "Veh_" plus REGNO plus ".pdf".
                    var vehDocs = await connection.QueryAsync(@"SELECT AUTONO, SCANTYPE, REGNO, SCANDATE, FILEDISPLAYNAME, LENGTH(FILENAME) AS FileSize FROM SCANCSVEHICLES WHERE REGNO = @RegNo ORDER BY AUTONO DESC", new { RegNo = entityKey });
                    foreach (var r in vehDocs)
                    {
                        results.Add(new DocumentAttachmentDto
                        {
                            AutoNo = Convert.ToInt32(r.AUTONO),
                            ScanType = r.SCANTYPE != null ? Convert.ToInt32(r.SCANTYPE) : entityType,
                            EntityKey = Convert.ToString(r.REGNO),
                            FileDisplayName = Convert.ToString(r.FILEDISPLAYNAME ?? string.Format("Veh_{0}.pdf", r.REGNO)),
                            ScanDate = r.SCANDATE != null ? Convert.ToDateTime(r.SCANDATE) : null,
                            FileSize = r.FileSize != null ? Convert.ToInt64(r.FileSize) : 0L
                        });
                    }
                    break;

                // Unrecognised types, including 2 and 4, run no query and leave results empty.
                default:
                    break;
            }

            return results;
        }
    }
}
