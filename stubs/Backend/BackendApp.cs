// Stands in for the ObveRa add-in's backend server (its real server can't be had here). Serves the API the add-in
// calls under /api/v1/revit, a plain sign-in page, the installer download, and (ClickUp.cs) a ClickUp task stand-in.
// State is seed.json, loaded into memory per app instance; every answer is computed from that state and the request.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class BackendApp
{
    public const string ApiBase = "/api/v1/revit";

    /// <summary>Builds the app. Pass "--urls http://127.0.0.1:0" to bind a free port (read it from app.Urls after
    /// StartAsync). seedPath defaults to seed.json next to the assembly.</summary>
    public static WebApplication Create(string[] args, string? seedPath = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args, ApplicationName = typeof(BackendApp).Assembly.GetName().Name, ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
        var app = builder.Build();

        var seed = JsonNode.Parse(File.ReadAllText(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
        var gate = new object();
        var tokens = new TokenService();

        // Every /api/v1/revit call but /version-check needs a bearer token this app issued and has not revoked.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments(ApiBase, StringComparison.OrdinalIgnoreCase, out var rest)
                && !rest.Equals("/version-check", StringComparison.OrdinalIgnoreCase)
                && tokens.Read(TokenService.Bearer(ctx.Request)) == null)
            {
                ctx.Response.Headers.WWWAuthenticate = "Bearer";
                await Error(401, "UNAUTHORIZED", "Missing, invalid, expired or revoked bearer token").ExecuteAsync(ctx);
                return;
            }
            await next();
        });

        JsonArray Section(string name, string projectId) => Json.P(seed[name], projectId) as JsonArray ?? new JsonArray();
        JsonObject? Project(string id) => seed["projects"]!.AsArray().OfType<JsonObject>().FirstOrDefault(p => Json.Eq(Json.S(p, "projectId"), id));
        IEnumerable<JsonObject> Products(string projectId) => Section("products", projectId).OfType<JsonObject>();
        IEnumerable<JsonObject> ColumnData(JsonObject product) => new[] { "customColumns", "daldavelColumns", "specialColumns" }
            .SelectMany(k => Json.Arr(product, k)).Select(c => Json.P(c, "data")).OfType<JsonObject>();
        IResult NoProject(string id) => Error(404, "PROJECT_NOT_FOUND", $"No project {id}");

        var api = app.MapGroup(ApiBase);

        api.MapGet("/projects", () => { lock (gate) return Results.Ok(seed["projects"]!.DeepClone()); });

        api.MapGet("/projects/{id}/categories", (string id, HttpRequest req) =>
        {
            lock (gate) return Project(id) == null ? NoProject(id) : Results.Ok(Json.Absolutize(Section("categories", id).DeepClone(), req));
        });

        api.MapGet("/projects/{id}/schedule/columns", (string id, HttpRequest req) =>
        {
            lock (gate)
            {
                if (Project(id) == null) return NoProject(id);
                var cols = Section("scheduleColumns", id).Select(c => c!.DeepClone()).OrderBy(c => Json.P(c, "Order")?.GetValue<int>() ?? 0);
                return Results.Ok(Json.Absolutize(new JsonArray(cols.ToArray()), req));
            }
        });

        api.MapPost("/project/{id}/schedule-products", async (string id, HttpRequest req) =>
        {
            if (await Json.ReadBody(req) is not JsonObject body) return Error(400, "INVALID_BODY", "Body must be a JSON object");
            var categoryIds = Json.Set(body, "categoryIds"); var names = Json.Set(body, "productNames");
            var customIds = Json.Set(body, "customColumnIds"); var featureIds = Json.Set(body, "daldavelFeatureColumnIds");
            var specialIds = Json.Set(body, "specialColumnIds");
            int skip = Math.Max(0, Json.Int(body, "skip") ?? 0), take = Json.Int(body, "take") is int t && t > 0 ? t : int.MaxValue;
            lock (gate)
            {
                if (Project(id) == null) return NoProject(id);
                // Daldavel columns are asked for by their feature column id.
                var featureOf = Section("scheduleColumns", id).ToDictionary(c => Json.S(c, "Id") ?? "", c => Json.S(Json.P(c, "fieldMetaData"), "daldavelFeatureColumnId"), StringComparer.OrdinalIgnoreCase);
                var matched = Products(id).Where(p =>
                    (categoryIds.Count == 0 || Json.Arr(p, "Categories").Any(c => categoryIds.Contains(Json.S(c, "CategoryId") ?? "")))
                    && (names.Count == 0 || names.Contains(Json.S(p, "productName")?.Trim() ?? ""))).ToList();
                JsonArray Keep(JsonObject product, string key, Func<string, bool> wanted) => new(Json.Arr(product, key)
                    .Where(c => wanted(Json.S(Json.P(c, "data"), "scheduleCustomColumnId") ?? "")).Select(c => c!.DeepClone()).ToArray());
                var page = matched.Skip(skip).Take(take).Select(p =>
                {
                    var copy = p.DeepClone().AsObject();
                    copy["customColumns"] = Keep(p, "customColumns", customIds.Contains);
                    copy["daldavelColumns"] = Keep(p, "daldavelColumns", c => featureIds.Contains(featureOf.GetValueOrDefault(c) ?? ""));
                    copy["specialColumns"] = Keep(p, "specialColumns", specialIds.Contains);
                    return Json.Absolutize(copy, req);
                });
                return Results.Ok(new JsonObject { ["totalCount"] = matched.Count, ["products"] = new JsonArray(page.ToArray()) });
            }
        });

        api.MapPut("/project/{id}", async (string id, HttpRequest req) =>
        {
            if (await Json.ReadBody(req) is not JsonObject body) return Error(400, "INVALID_BODY", "Body must be a JSON object");
            string? revitId = Json.S(body, "revitId");
            if (string.IsNullOrWhiteSpace(revitId)) return Error(400, "REVIT_ID_REQUIRED", "revitId is required");
            lock (gate) return SetLink(Project(id), id, revitId, Json.S(body, "revitModelName"));
        });

        api.MapDelete("/project/{id}", (string id) => { lock (gate) return SetLink(Project(id), id, null, null); });

        IResult SetLink(JsonObject? project, string id, string? revitId, string? modelName)
        {
            if (project == null) return NoProject(id);
            if (!Json.Eq(Json.S(project, "userPermission"), "Admin") && !Json.Eq(Json.S(project, "userPermission"), "Creator"))
                return Error(403, "FORBIDDEN", "Only Admin or Creator may link or unlink a project");
            project["revitId"] = revitId;
            project["revitModelName"] = modelName;
            return Results.Ok(project.DeepClone());
        }

        api.MapPut("/projects/{id}/schedule-rows", async (string id, HttpRequest req) =>
        {
            if (await Json.ReadBody(req) is not JsonObject body || Json.P(body, "rows") is not JsonArray rows)
                return Error(400, "INVALID_BODY", "Body must be {\"rows\":[...]}");
            lock (gate)
            {
                if (Project(id) == null) return NoProject(id);
                var products = Products(id).ToList();
                int updatedRows = 0, updatedColumns = 0;
                var unknownRows = new JsonArray(); var unknownColumns = new JsonArray();
                foreach (var row in rows)
                {
                    string? rowId = Json.S(row, "scheduleRowId");
                    var product = products.FirstOrDefault(p => Json.Eq(Json.S(p, "scheduleRowId"), rowId));
                    if (product == null) { unknownRows.Add(rowId); continue; }
                    updatedRows++;
                    foreach (var col in Json.Arr(row, "columns"))
                    {
                        var src = col as JsonObject;
                        string? colId = Json.S(src, "scheduleCustomColumnId");
                        var data = ColumnData(product).FirstOrDefault(d => Json.Eq(Json.S(d, "scheduleCustomColumnId"), colId));
                        if (src == null || data == null) { unknownColumns.Add(colId); continue; }
                        var options = products.SelectMany(ColumnData).Where(d => Json.Eq(Json.S(d, "scheduleCustomColumnId"), colId)).SelectMany(d => Json.Arr(d, "boundedData"));
                        SetColumnValue(data, src, options);
                        updatedColumns++;
                    }
                }
                return Results.Ok(new JsonObject
                {
                    ["updatedRows"] = updatedRows, ["updatedColumns"] = updatedColumns,
                    ["unknownScheduleRowIds"] = unknownRows, ["ignoredScheduleCustomColumnIds"] = unknownColumns,
                });
            }
        });

        api.MapPost("/projects/{id}/masterformat/tree", async (string id, HttpRequest req) =>
        {
            if (await Json.ReadBody(req) is not JsonObject body) return Error(400, "INVALID_BODY", "Body must be a JSON object");
            int skip = Math.Max(0, Json.Int(body, "skip") ?? 0), take = Json.Int(body, "take") is int t && t > 0 ? t : 100;
            lock (gate)
            {
                if (Project(id) == null) return NoProject(id);
                var projectRows = Products(id).Select(p => Json.S(p, "scheduleRowId")).OfType<string>().ToList();
                var ids = Json.Arr(body, "scheduleRowIds").Select(n => Json.Str(n)).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (ids.Count == 0) ids = projectRows;
                var tree = new JsonArray(); var items = new JsonArray(); var unclassified = new JsonArray();
                foreach (var rowId in ids.Skip(skip).Take(take))
                {
                    var cls = projectRows.Contains(rowId, StringComparer.OrdinalIgnoreCase) ? Json.P(seed["masterFormat"], rowId) as JsonObject : null;
                    if (cls == null) { unclassified.Add(rowId); continue; }
                    var item = new JsonObject { ["scheduleRowId"] = rowId };
                    var level = tree;
                    foreach (var key in new[] { "division", "subdivision", "group", "subgroup", "leaf" })
                    {
                        item[key] = Json.P(cls, key)?.DeepClone();
                        if (Json.P(cls, key) is not JsonObject entry) continue;
                        var node = level.OfType<JsonObject>().FirstOrDefault(n => Json.Eq(Json.S(n, "id"), Json.S(entry, "id")));
                        if (node == null)
                        {
                            node = new JsonObject
                            {
                                ["id"] = Json.S(entry, "id"), ["masterFormatNumber"] = Json.S(entry, "masterFormatNumber"),
                                ["masterFormatName"] = Json.S(entry, "masterFormatName"), ["scheduleRowIds"] = new JsonArray(), ["children"] = new JsonArray(),
                            };
                            level.Add(node);
                        }
                        node["scheduleRowIds"]!.AsArray().Add(rowId);
                        level = node["children"]!.AsArray();
                    }
                    items.Add(item);
                }
                return Results.Ok(new JsonObject
                {
                    ["totalCount"] = ids.Count, ["tree"] = SortTree(tree), ["items"] = items, ["unclassifiedScheduleRowIds"] = unclassified,
                });
            }
        });

        api.MapPost("/signout", (HttpRequest req) => tokens.Revoke(TokenService.Bearer(req))
            ? Results.Ok(new JsonObject { ["message"] = "Signed out" })
            : Error(401, "UNAUTHORIZED", "Token is not active"));

        api.MapPost("/version-check", async (HttpRequest req) =>
        {
            if (await Json.ReadBody(req) is not JsonObject body) return Error(400, "INVALID_BODY", "Body must be a JSON object");
            if (ParseVersion(Json.S(body, "version")) is not Version current) return Error(400, "INVALID_VERSION", "version must look like 1.2.3");
            JsonNode versions; lock (gate) versions = seed["versions"]!.DeepClone();
            string newestText = Json.S(versions, "newest")!, lowestText = Json.S(versions, "lowestSupported")!;
            Version newest = ParseVersion(newestText)!, lowest = ParseVersion(lowestText)!;
            bool deprecated = Json.Arr(versions, "deprecated").Any(d => ParseVersion(Json.Str(d)) == current);
            var (status, message) =
                current < lowest ? ("hard_update", $"Version {current.ToString(3)} is no longer supported. Please install {newestText} to continue.")
                : deprecated ? ("deprecated", $"Version {current.ToString(3)} is deprecated. Please update to {newestText}.")
                : current < newest ? ("soft_update", $"Version {newestText} is available.")
                : ("ok", "You are using the latest version.");
            return Results.Ok(new JsonObject
            {
                ["status"] = status, ["message"] = message,
                ["releaseNotesUrl"] = $"{Json.BaseUrl(req)}/release-notes",
                ["downloadUrl"] = status == "ok" ? null : $"{Json.BaseUrl(req)}/downloads/{Json.S(versions, "installerFileName")}",
                ["minSupportedVersion"] = lowestText,
            });
        });

        // Sign-in: a plain form; POST issues a token and redirects to /login/complete?token=<jwt>, where the
        // add-in's embedded browser reads it.
        app.MapMethods("/", new[] { "GET", "HEAD" }, () => Results.Ok()); // the add-in's connectivity check
        app.MapGet("/login", () => Html("Sign in", LoginForm("")));
        app.MapPost("/login", async (HttpRequest req) =>
        {
            if (!req.HasFormContentType) return Html("Sign in", LoginForm("Send the form as application/x-www-form-urlencoded."), 400);
            var form = await req.ReadFormAsync();
            string email = form["email"].ToString().Trim();
            if (email.IndexOf('@') < 1 || !System.Net.Mail.MailAddress.TryCreate(email, out _)) return Html("Sign in", LoginForm("Enter a valid email address."), 400);
            long lifetime = long.TryParse(form["expiresInSeconds"], out var s) ? s : TokenService.DefaultLifetimeSeconds;
            return Results.Redirect("/login/complete?token=" + Uri.EscapeDataString(tokens.Issue(email, lifetime)));
        });
        app.MapGet("/login/complete", (string? token) => tokens.Read(token, requireActive: false) is JsonObject p
            ? Html("Signed in", $"<h1>Signed in</h1><p>Signed in as {HtmlEncoder.Default.Encode(Json.S(p, "email") ?? "")}. You can close this window.</p>")
            : Html("Sign-in failed", "<h1>Sign-in failed</h1><p>The token is missing or invalid.</p>", 400));

        app.MapGet("/downloads/{file}", (string file) =>
        {
            string name; lock (gate) name = Json.S(seed["versions"], "installerFileName") ?? "";
            if (!Json.Eq(file, name)) return Results.NotFound();
            var bytes = System.Text.Encoding.UTF8.GetBytes($"MZ stand-in installer for ObveRa {Json.S(seed["versions"], "newest")}\n");
            return Results.File(bytes, "application/octet-stream", fileDownloadName: name);
        });
        app.MapGet("/release-notes", () =>
        {
            lock (gate) return Html("Release notes", $"<h1>ObveRa release notes</h1><p>Latest: {Json.S(seed["versions"], "newest")}. " +
                $"Lowest supported: {Json.S(seed["versions"], "lowestSupported")}.</p>");
        });
        // Website pages the add-in opens in the browser, and the company logos schedule columns point at.
        app.MapGet("/project/{id}/{**rest}", (string id, string? rest, string? schlid) =>
        {
            string? name; lock (gate) name = Json.S(Project(id), "projectName");
            return name == null ? Results.NotFound() : Html(name, $"<h1>{HtmlEncoder.Default.Encode(name)}</h1><p>{HtmlEncoder.Default.Encode(rest ?? "")} {HtmlEncoder.Default.Encode(schlid ?? "")}</p>");
        });
        app.MapGet("/assets/logos/{file}", (string file) => Results.File(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkaPhfDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="), "image/png"));

        ClickUpStub.Map(app);
        return app;
    }

    /// <summary>Sets data.value from the incoming column (a ColumnData-shaped object); boundedData/metricData are taken
    /// from it when non-empty, and otherwise derived from the value for Bounded (comma-separated option names, reusing
    /// the column's known options) and Metric (numbers) columns.</summary>
    private static void SetColumnValue(JsonObject data, JsonObject src, IEnumerable<JsonNode?> knownOptions)
    {
        if (Json.P(src, "value") is var value && src.Any(kv => Json.Eq(kv.Key, "value"))) data["value"] = value?.DeepClone();
        string text = Json.Str(data["value"]) ?? "";
        var parts = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (Json.P(src, "boundedData") is JsonArray { Count: > 0 } bounded) data["boundedData"] = bounded.DeepClone();
        else if (Json.Eq(Json.S(data, "$type"), "Bounded"))
            data["boundedData"] = new JsonArray(parts.Select(n => knownOptions.FirstOrDefault(o => Json.Eq(Json.S(o, "name"), n))?.DeepClone()
                ?? new JsonObject { ["boundedDataOptionId"] = null, ["name"] = n, ["color"] = "" }).ToArray());
        if (Json.P(src, "metricData") is JsonArray { Count: > 0 } metric) data["metricData"] = metric.DeepClone();
        else if (Json.Eq(Json.S(data, "$type"), "Metric"))
        {
            var numbers = parts.Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null).ToList();
            if (numbers.All(n => n != null)) data["metricData"] = new JsonArray(numbers.Select(n => (JsonNode)new JsonObject { ["value"] = n }).ToArray());
        }
    }

    private static JsonArray SortTree(JsonArray level)
    {
        var sorted = level.OfType<JsonObject>().OrderBy(n => Json.S(n, "masterFormatNumber"), StringComparer.Ordinal).ToList();
        level.Clear();
        foreach (var n in sorted) { SortTree(n["children"]!.AsArray()); level.Add(n); }
        return level;
    }

    /// <summary>"v2.3", "2.3.1-beta" → 2.3.0.0 / 2.3.1.0 (missing parts are 0); null when no leading number.</summary>
    private static Version? ParseVersion(string? text)
    {
        var m = Regex.Match(text ?? "", @"^\s*[vV]?(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:\.(\d+))?");
        int Part(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : 0;
        return m.Success ? new Version(Part(1), Part(2), Part(3), Part(4)) : null;
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["code"] = code, ["message"] = message }, statusCode: status);

    private static IResult Html(string title, string body, int status = 200) => Results.Content(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body>{body}</body></html>", "text/html; charset=utf-8", null, status);

    private static string LoginForm(string error) =>
        "<h1>Sign in to Daldavel</h1>" + (error == "" ? "" : $"<p style=\"color:#b00\">{error}</p>") +
        "<form method=\"post\" action=\"/login\"><label>Email <input type=\"email\" name=\"email\" required autofocus></label> " +
        "<button type=\"submit\">Sign in</button></form>";
}

/// <summary>Small System.Text.Json.Nodes helpers; property lookups ignore case like the add-in's Newtonsoft reads.</summary>
internal static class Json
{
    public static JsonNode? P(JsonNode? node, string name) =>
        node is JsonObject o ? (o.TryGetPropertyValue(name, out var v) ? v : o.FirstOrDefault(kv => Eq(kv.Key, name)).Value) : null;
    public static string? Str(JsonNode? node) => node is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;
    public static string? S(JsonNode? node, string name) => Str(P(node, name));
    public static int? Int(JsonNode? node, string name) => P(node, name) is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
    public static IEnumerable<JsonNode?> Arr(JsonNode? node, string name) => P(node, name) as JsonArray ?? new JsonArray();
    public static HashSet<string> Set(JsonNode? node, string name) =>
        new(Arr(node, name).Select(Str).OfType<string>().Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
    public static bool Eq(string? a, string? b) => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public static string BaseUrl(HttpRequest req) => $"{req.Scheme}://{req.Host}";

    public static async Task<JsonNode?> ReadBody(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body); } catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Turns site-relative categoryProductUrl / companyLogoUrl values into absolute URLs on this server.</summary>
    public static JsonNode? Absolutize(JsonNode? node, HttpRequest req)
    {
        if (node is JsonArray a) foreach (var item in a) Absolutize(item, req);
        if (node is JsonObject o)
            foreach (var key in o.Select(kv => kv.Key).ToList())
                if ((Eq(key, "categoryProductUrl") || Eq(key, "companyLogoUrl")) && Str(o[key]) is string s && s.StartsWith('/')) o[key] = BaseUrl(req) + s;
                else Absolutize(o[key], req);
        return node;
    }
}
