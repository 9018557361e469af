namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>The body of a plain answer that carries only a message for the client.</summary>
public class ApiResponse<T>
{
    public ApiResponse(string message)
    {
        Message = message;
    }

    public string Message { get; }
}
