using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>The body of a plain answer that carries only a message for the client.</summary>
public class ApiResponse<T>
{
    public ApiResponse(string message)
    {
        Message = message;
    }

    public string Message { get; }

    [JsonPropertyName("success")]
    public bool Succeeded { get; private init; }

    public T? Data { get; private init; }

    public static ApiResponse<T> Success(T data, string message) => new(message) { Succeeded = true, Data = data };

    public static ApiResponse<T> Error(string message) => new(message);
}
