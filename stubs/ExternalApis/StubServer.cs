// Stand-in for the outside HTTP services (Telegram, WhatsApp/Graph, Twilio, Gemini, TFN, FuelU2, ...)
// that the backend and the terminal call. It listens on 127.0.0.1 and each service is one file of this
// folder: a class implementing IStubApi that maps that service's routes under "/<Service>", the prefix
// that the backend's "ExternalApis:<Service>" setting is pointed at. What a call posts is kept in the
// Store, and what the service hands back is made from what was stored.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json.Nodes;

namespace ExternalApis;

public interface IStubApi
{
    void Map(IEndpointRouteBuilder app);
}

/// <summary>What the stand-in services were sent, by bucket ("Telegram/messages", ...).</summary>
public class Store
{
    private readonly ConcurrentDictionary<string, List<JsonObject>> _buckets = new(StringComparer.OrdinalIgnoreCase);

    public JsonObject Add(string bucket, JsonObject item)
    {
        var list = _buckets.GetOrAdd(bucket, _ => new List<JsonObject>());
        lock (list)
        {
            item["id"] ??= list.Count + 1;
            list.Add(item);
        }
        return item;
    }

    public List<JsonObject> List(string bucket)
    {
        var list = _buckets.GetOrAdd(bucket, _ => new List<JsonObject>());
        lock (list) return list.ToList();
    }
}

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<Store>();
        var app = builder.Build();

        foreach (var type in typeof(StubServer).Assembly.GetTypes()
                     .Where(t => typeof(IStubApi).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false }))
        {
            ((IStubApi)Activator.CreateInstance(type)!).Map(app);
        }

        // What a service was sent, for the person or test checking a run.
        app.MapGet("/_store/{**bucket}", (string bucket, Store store) => Results.Ok(store.List(bucket)));
        // What a service holds before a run (logins, orders it reports), for the person trying a job by hand.
        app.MapPost("/_store/{**bucket}", (string bucket, JsonObject item, Store store) => Results.Ok(store.Add(bucket, item)));
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
