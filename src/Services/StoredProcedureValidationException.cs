namespace Talnomex.Dashboard.Backend.Services;

/// <summary>The arguments for a stored procedure are invalid; nothing was run.</summary>
public class StoredProcedureValidationException(string message) : Exception(message)
{
}
