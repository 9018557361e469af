/*
 * Holds the stateless yard rules used from checkout to the boom gate. CalculateFee turns a visit's
 * stay into billed hours, a printable descriptor and a charge: walk-ins are billed first, then
 * diesel grace is applied, then the tier pricing. CalculateExitClearanceExpiry adds the depot's
 * gate grace minutes to a clearing time. ValidateExitBoom reads IsCleared and ExitValidUntil from
 * the visit, and that expiry time is the kind CalculateExitClearanceExpiry produces. The methods
 * share no state and can be called in any order.
 */
using System;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Core.Engines
{
    public static class YardPolicyEngine
    {
        /// <summary>
        /// Calculates fee at point of exit/checkout using tiered overstay policy.
        /// </summary>
        public static (decimal billedHours, string descriptor, decimal amount) CalculateFee(YardVisit visit, WashbayDepot depot, DateTime checkoutTime)
        {
            if (visit == null) throw new ArgumentNullException(nameof(visit));
            if (depot == null) throw new ArgumentNullException(nameof(depot));

            // A checkout earlier than arrival gives a negative span, which the next line clamps to
            // zero hours.
            var timeStayed = checkoutTime.Subtract(visit.ArrivalTime);
            double rawHours = Math.Max(0, timeStayed.TotalHours);
            // Rounds up to hundredths, e.g. 1.234 h → 123.4 → 124 → 1.24. This value is used only
            // for the diesel grace comparison and overstay, while other paths round rawHours up to
            // whole hours.
            decimal totalHoursElapsed = (decimal)Math.Ceiling(rawHours * 100) / 100; // Round up to 2 decimals

            // 1. Walk-In / Pedestrian Facility usage overrides all standard yard rules
            if (string.Equals(visit.VehicleReg, "PEDESTRIAN", StringComparison.OrdinalIgnoreCase) || 
                string.Equals(visit.VehicleReg, "WALK-IN", StringComparison.OrdinalIgnoreCase))
            {
                // Walk-in and pedestrian matches are case-insensitive and skip grace and tiers
                // entirely. Whole hours are rounded up, e.g. 1.2 h bills 2 hours. The 0.1 floor
                // only applies to a zero-length stay, since any positive stay already rounds to at
                // least 1.
                decimal walkinHrs = Math.Max(0.1m, (decimal)Math.Ceiling(rawHours));
                decimal charge = walkinHrs * depot.WalkinFacilityRate;
                return (walkinHrs, $"Walk-In Facility ({walkinHrs} hrs @ R{depot.WalkinFacilityRate}/hr)", charge);
            }

            decimal billedHours = 0;
            // Only the DieselFuel purpose gets a grace period; every other purpose goes straight
            // to whole-hour billing.
            bool isDDiesel = visit.Purpose == VisitPurpose.DieselFuel;

            // 2. Refuel Grace Time evaluation for Diesel transit
            if (isDDiesel)
            {
                decimal grace = depot.RefuelGraceHours;
                // The comparison uses the hundredths-rounded stay and is inclusive. With grace 2,
                // a stay of exactly 2 h is free, but 2.003 h rounds to 2.01 and is billed.
                if (totalHoursElapsed <= grace)
                {
                    return (0.00m, $"Refuel Grace Free (Stay: {totalHoursElapsed:F1}h / Free: {grace:F1}h)", 0.00m);
                }
                else
                {
                    // Forfeit mode bills entire elapsed duration; other modes bill only overstay hours beyond grace
                    if (string.Equals(depot.OverstayBillingMode, "FORFEIT", StringComparison.OrdinalIgnoreCase))
                    {
                        // In FORFEIT mode the grace is lost once exceeded and the whole stay is
                        // billed, e.g. 2.5 h with grace 2 bills 3 hours.
                        billedHours = (decimal)Math.Ceiling(rawHours);
                    }
                    else
                    {
                        decimal overstayRaw = totalHoursElapsed - grace;
                        // Any other mode bills only the overstay rounded up, e.g. 2.51 h with
                        // grace 2 → 0.51 → 1 hour. The overstay is positive here, so the result is
                        // at least 1.
                        billedHours = Math.Ceiling(overstayRaw);
                    }
                }
            }
            else
            {
                // Same rounding as the walk-in path: 0 h becomes 0.1, and 3.01 h becomes 4.
                billedHours = Math.Max(0.1m, (decimal)Math.Ceiling(rawHours));
            }

            // 3. Tiered Yard Pricing Calculation
            if (billedHours <= depot.Tier1MaxHours)
            {
                // Tier bounds are inclusive. With Tier1MaxHours 4 and a rate of 50, a 3-hour bill
                // is 150, and exactly 4 hours is still hourly.
                decimal amount = billedHours * depot.Tier1HourlyRate;
                return (billedHours, $"Tier 1 Hourly ({billedHours} hrs @ R{depot.Tier1HourlyRate}/hr)", amount);
            }
            if (billedHours <= depot.Tier2MaxHours)
            {
                // Anything above Tier1MaxHours up to Tier2MaxHours (inclusive) pays the same flat
                // day rate, whatever the hour count.
                return (billedHours, $"Tier 2 Flat Day Rate (Up to {depot.Tier2MaxHours} hrs)", depot.Tier2DayRate);
            }
            else
            {
                // Only the hours past Tier2MaxHours are added at the extended rate, e.g.
                // Tier2MaxHours 24 and 30 billed hours → 6 extra hours on top of the day rate.
                decimal extraHours = billedHours - depot.Tier2MaxHours;
                decimal extendedAmount = depot.Tier2DayRate + (extraHours * depot.Tier3ExtendedRate);
                return (billedHours, $"Tier 3 Extended (Day Rate + {extraHours} hrs @ R{depot.Tier3ExtendedRate}/hr)", extendedAmount);
            }
        }

        /// <summary>
        /// Calculates exit clearance window expiry using the depot grace period (default 20 minutes).
        /// </summary>
        public static DateTime CalculateExitClearanceExpiry(DateTime clearedTime, WashbayDepot depot)
        {
            // A null depot falls back to 20 minutes. A depot value of 0 makes the window expire at
            // the clearing time itself.
            int graceMins = depot?.GateClearanceGraceMins ?? 20;
            return clearedTime.AddMinutes(graceMins);
        }

        /// <summary>
        /// Boom Gate verification logic.
        /// </summary>
        public static (bool allowed, string reason) ValidateExitBoom(YardVisit visit, DateTime currentTime)
        {
            // The checks run in order and the first failure is the reason returned, so an
            // uncleared visit reports unpaid even if its expiry is also missing.
            if (visit == null)
                return (false, "INVALID PASS: Visit record not found");

            if (!visit.IsCleared)
                return (false, "UNPAID / NOT CLEARED: Direct driver to office settlement desk");

            if (visit.ExitValidUntil == null)
                return (false, "INVALID EXPIRY: Exit clearance window missing");

            // The comparison is strict, so a check at exactly the expiry instant still opens the
            // boom.
            if (currentTime > visit.ExitValidUntil.Value)
            {
                // The cast truncates the minutes, e.g. 90 seconds late shows "1 mins" and 30
                // seconds late shows "0 mins".
                var expiredMins = currentTime.Subtract(visit.ExitValidUntil.Value);
                return (false, $"PASS EXPIRED by {(int)expiredMins.TotalMinutes} mins (Valid until {visit.ExitValidUntil.Value:HH:mm}). Return to office.");
            }

            return (true, $"CLEARED TO EXIT (Valid until {visit.ExitValidUntil.Value:HH:mm}) - OPEN BOOM");
        }
    }
}
