// Stands in for ClickUp's task API (POST/GET /api/v2/list/{listId}/task), which the add-in's error report uses and
// which can't be reached here. Served under /clickup/api/v2; tasks are kept in memory per app instance.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

internal static class ClickUpStub
{
    public static void Map(WebApplication app)
    {
        var lists = new ConcurrentDictionary<string, List<JsonObject>>();
        var api = app.MapGroup("/clickup/api/v2");

        api.MapPost("/list/{listId}/task", async (string listId, HttpRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Headers.Authorization)) return Error(401, "Authorization header required", "AUTH_MISSING");
            if (await Json.ReadBody(req) is not JsonObject body) return Error(400, "Body must be a JSON object", "BODY_INVALID");
            string? name = Json.S(body, "name");
            if (string.IsNullOrWhiteSpace(name)) return Error(400, "Task name invalid", "NAME_MISSING");

            string id = Convert.ToHexString(Guid.NewGuid().ToByteArray())[..9].ToLowerInvariant();
            var task = (JsonObject)body.DeepClone();
            task["id"] = id;
            task["name"] = name;
            task["description"] = Json.S(body, "description") ?? "";
            task["url"] = $"{Json.BaseUrl(req)}/clickup/t/{id}";
            task["status"] = new JsonObject { ["status"] = Json.S(body, "status") ?? "to do" };
            task["date_created"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            task["list"] = new JsonObject { ["id"] = listId };
            var list = lists.GetOrAdd(listId, _ => new List<JsonObject>());
            lock (list) list.Add(task);
            return Results.Ok(task);
        });

        api.MapGet("/list/{listId}/task", (string listId, HttpRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Headers.Authorization)) return Error(401, "Authorization header required", "AUTH_MISSING");
            var tasks = new JsonArray();
            if (lists.TryGetValue(listId, out var list))
                lock (list) foreach (var t in list) tasks.Add(t.DeepClone());
            return Results.Ok(new JsonObject { ["tasks"] = tasks });
        });
    }

    private static IResult Error(int status, string err, string code) =>
        Results.Json(new JsonObject { ["err"] = err, ["ECODE"] = code }, statusCode: status);
}
