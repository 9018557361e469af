/*
 * Three counselling session kinds numbered from 1, so a default zero matches none.
 */
namespace Talnomex.Dashboard.Backend.Models
{
    public enum CounsellingSessionType
    {
        Counselling = 1,
        PreTripBriefing = 2,
        PostTripDeBriefing = 3
    }
}
