/*
 * Carries a site's description and suspended flag, defaulting to "N".
 */
namespace Talnomex.Dashboard.Backend.Controllers
{
    public class SiteSaveDto
    {
        public string Description { get; set; } = string.Empty;
        public string Suspended { get; set; } = "N";
    }
}
