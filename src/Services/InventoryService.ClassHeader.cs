using Talnomex.Dashboard.Backend.Models;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services;

public partial class InventoryService : IInventoryService
{
}
