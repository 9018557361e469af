/*
 * Request and response shapes for the maintenance planner. The create and update requests bring a
 * schedule's fields in. MaintenanceScheduleDto returns a stored schedule together with its linked
 * job cards, and the service-type and job-card classes do the same for their own records. None of
 * the classes holds logic: every property is a settable auto-property, and each initialiser gives
 * the value used when a caller leaves that property unset.
 */
namespace Talnomex.Dashboard.Backend.Controllers;

// ========== REQUEST MODELS ==========
public class CreateMaintenanceScheduleRequest
{
    /// <summary>
    /// FleetNo and RegNo start as empty strings rather than null, so an omitted vehicle identity
    /// arrives as "" and must be tested for emptiness, not null.
    /// </summary>
    public string FleetNo { get; set; } = string.Empty;
    public string RegNo { get; set; } = string.Empty;
    public string VehicleType { get; set; } = "TRUCK";
    public string ServiceTypeName { get; set; } = "A-Service";
    /// <summary>
    /// ScheduleDate is a non-nullable DateTime, so a request that leaves it out holds
    /// DateTime.MinValue rather than null.
    /// </summary>
    public DateTime ScheduleDate { get; set; }
    /// <summary>
    /// ServiceTypeName defaults to A-Service while ServiceTypeId stays null, so a request that sets
    /// neither still carries a name but no id.
    /// </summary>
    public int? ServiceTypeId { get; set; }
    public string? Notes { get; set; }
    public int EstimatedKilos { get; set; }
    public string? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    /// <summary>
    /// The actual pair (StartAt, EndAt) and the estimated pair (EstStartAt, EstEndAt) are
    /// independent and nullable, so either pair may be set while the other is empty.
    /// </summary>
    public DateTime? StartAt { get; set; }
    public DateTime? EndAt { get; set; }
    public DateTime? EstStartAt { get; set; }
    public DateTime? EstEndAt { get; set; }
    /// <summary>
    /// Two optional trailer slots, A and B, each hold a fleet number and a registration number.
    /// </summary>
    public string? TrailerAFleetNo { get; set; }
    public string? TrailerARegNo { get; set; }
    public string? TrailerBFleetNo { get; set; }
    public string? TrailerBRegNo { get; set; }
    public string Status { get; set; } = "PLANNED";
    public string? CreatedBy { get; set; }
}

/// <summary>
/// Holds the create request's fields minus FleetNo, RegNo, VehicleType and CreatedBy, so this model
/// cannot carry a change of vehicle or creator.
/// </summary>
public class UpdateMaintenanceScheduleRequest
{
    public DateTime ScheduleDate { get; set; }
    public string ServiceTypeName { get; set; } = "A-Service";
    public int? ServiceTypeId { get; set; }
    public string? Notes { get; set; }
    public int EstimatedKilos { get; set; }
    public string? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public DateTime? StartAt { get; set; }
    public DateTime? EndAt { get; set; }
    public DateTime? EstStartAt { get; set; }
    public DateTime? EstEndAt { get; set; }
    public string? TrailerAFleetNo { get; set; }
    public string? TrailerARegNo { get; set; }
    public string? TrailerBFleetNo { get; set; }
    public string? TrailerBRegNo { get; set; }
    public string Status { get; set; } = "PLANNED";
}

/// <summary>
/// Description is nullable here, while ServiceTypeDto gives it an empty-string default.
/// </summary>
public class ServiceTypeRequest
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Both intervals are plain ints and hold 0 when omitted.
    /// </summary>
    public int IntervalDays { get; set; }
    public int IntervalKilos { get; set; }
    public string Color { get; set; } = "indigo";
    public string? Description { get; set; }
}

// ========== DATABASE MODELS ==========
public class ServiceTypeDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int IntervalDays { get; set; }
    public int IntervalKilos { get; set; }
    public string Color { get; set; } = "indigo";
    public string Description { get; set; } = string.Empty;
}

public class MaintenanceScheduleDto
{
    public int Id { get; set; }
    public DateTime ScheduleDate { get; set; }
    public string FleetNo { get; set; } = string.Empty;
    public string RegNo { get; set; } = string.Empty;
    public string VehicleType { get; set; } = "TRUCK";
    public string ServiceTypeName { get; set; } = "A-Service";
    public int? ServiceTypeId { get; set; }
    public string? Notes { get; set; }
    public int EstimatedKilos { get; set; }
    public string Status { get; set; } = "PLANNED";
    public string? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public DateTime? StartAt { get; set; }
    public DateTime? EndAt { get; set; }
    public DateTime? EstStartAt { get; set; }
    public DateTime? EstEndAt { get; set; }
    public string? TrailerAFleetNo { get; set; }
    public string? TrailerARegNo { get; set; }
    public string? TrailerBFleetNo { get; set; }
    public string? TrailerBRegNo { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? UpdatedDate { get; set; }
    
    // Job Card Integration Fields
    public List<LinkedJobCardDto> LinkedJobCards { get; set; } = new();
}

// ========== JOB CARD INTEGRATION MODELS ==========
public class LinkedJobCardDto
{
    public int JobCardNo { get; set; }
    public int MaintenanceScheduleId { get; set; }
    public DateTime? JobCardDate { get; set; }
    public int JobCardType { get; set; }
    public string? JobTypeName { get; set; }
    public decimal TotalCostIncl { get; set; }
    /// <summary>
    /// Completed is a string flag defaulting to "N" rather than a bool.
    /// </summary>
    public string Completed { get; set; } = "N";
    public string? FleetNo { get; set; }
    public string? TruckRegNo { get; set; }
}

/// <summary>
/// Carries only job-card details and no schedule id or vehicle fields of its own.
/// </summary>
public class CreateJobCardFromScheduleRequest
{
    public int JobCardType { get; set; }
    public int? KmReading { get; set; }
    public string? InstructionMemo { get; set; }
    public DateTime? JobCardDate { get; set; }
    public string? CreatedBy { get; set; }
}

/// <summary>
/// Pairs a trailer's fleet number with RegistrationNo, which matches the TrailerARegNo and
/// TrailerBRegNo values held on schedules.
/// </summary>
public class TrailerOptionDto
{
    public string FleetNo { get; set; } = string.Empty;
    public string RegistrationNo { get; set; } = string.Empty;
}
