using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class WashbayInvoicingService : IWashbayInvoicingService
    {
    }
}
