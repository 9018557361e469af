using FluentValidation;

namespace Talnomex.Dashboard.Backend.Validators;

public class CreateDieselOrderRequest
{
    public string HorseRegNo { get; set; } = string.Empty;
    public string DepotCode { get; set; } = string.Empty;
    public double OrderLiter { get; set; }
    public string? DriverName { get; set; }
    public string? DriverCellNo { get; set; }
    public string? OrderDate { get; set; }
}

public class CreateDieselOrderRequestValidator : AbstractValidator<CreateDieselOrderRequest>
{
    public CreateDieselOrderRequestValidator()
    {
        // Null or empty registrations fail here, and values longer than 20 characters are
        // rejected.
        RuleFor(x => x.HorseRegNo)
            .NotEmpty().WithMessage("Vehicle Registration Number (HorseRegNo) is required.")
            .MaximumLength(20).WithMessage("Vehicle Registration Number cannot exceed 20 characters.");

        RuleFor(x => x.DepotCode)
            .NotEmpty().WithMessage("Depot Code is required.");

        // Valid orders are above 0 and at most 10000 litres. An order of 0 is rejected and exactly
        // 10000 passes.
        RuleFor(x => x.OrderLiter)
            .GreaterThan(0).WithMessage("Order Litres must be greater than 0.")
            .LessThanOrEqualTo(10000).WithMessage("Order Litres cannot exceed 10,000 Litres.");
    }
}
