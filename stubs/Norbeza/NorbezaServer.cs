// Part of the Norbeza stand-in: the routes the client calls, the envelope and the signed tokens.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvoTro.Accounting.MigrationHub.Engine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Norbeza;

public static class NorbezaServer
{
    /// <summary>The stand-in on the address given with --urls; settings: TokenMinutes, Job:StepMilliseconds.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var config = builder.Configuration;
        var store = new Store(Path.Combine(AppContext.BaseDirectory, "norbeza-data.json"));
        var tokens = new Tokens(store.SigningKey, config.GetValue("TokenMinutes", 30.0));
        var jobs = new Jobs(config.GetValue("Job:StepMilliseconds", 400));
        builder.Services.AddSingleton(store).AddSingleton(tokens).AddSingleton(jobs);
        var app = builder.Build();
        if (app.Urls.Count == 0 && config["urls"] is null) app.Urls.Add("http://127.0.0.1:5080");

        // ---- sign-in and companies
        app.MapPost("/api/auth/login", (JsonObject body) =>
        {
            var user = store.Users.FirstOrDefault(u => u.Username.Equals((string?)body["username"], StringComparison.OrdinalIgnoreCase)
                                                       || u.Email.Equals((string?)body["username"], StringComparison.OrdinalIgnoreCase));
            if (user is null || user.Password != (string?)body["password"])
                return Fail(401, "Invalid username or password.");
            return Ok(new JsonObject
            {
                ["accessToken"] = tokens.Access(user.Username, null), ["refreshToken"] = tokens.Refresh(user.Username),
                ["user"] = new JsonObject { ["fullName"] = user.FullName, ["username"] = user.Username, ["email"] = user.Email },
            });
        });
        app.MapPost("/api/auth/refresh", (JsonObject body) =>
            tokens.Read((string?)body["refreshToken"], "refresh") is { } claims
                ? Ok(new JsonObject { ["accessToken"] = tokens.Access(claims.User, null), ["refreshToken"] = tokens.Refresh(claims.User) })
                : Fail(401, "The session has ended. Sign in again."));
        app.MapGet("/api/app-onboarding/my-companies", (HttpContext http) => Signed(http, tokens, store, (user, _) =>
            Ok(new JsonArray([.. user.CompanyIds.Select(id => store.Companies[id]).Select(c => (JsonNode)new JsonObject
            {
                ["id"] = c.Id, ["companyCode"] = c.Code, ["companyName"] = c.Name, ["legalName"] = c.LegalName,
                ["isActive"] = c.IsActive, ["setupStatus"] = c.SetupStatus,
            })]))));
        app.MapPost("/api/app-onboarding/select/{id:int}", (HttpContext http, int id) => Signed(http, tokens, store, (user, _) =>
        {
            if (!user.CompanyIds.Contains(id)) return Fail(403, "You do not have access to that company.");
            var c = store.Companies[id];
            if (!c.IsActive) return Fail(400, $"{c.Name} is not active.");
            return Ok(new JsonObject { ["accessToken"] = tokens.Access(user.Username, id), ["companyId"] = id, ["companyName"] = c.Name });
        }));

        // ---- financial years, masters, schema (company from the token)
        app.MapGet("/api/company-setup/financial-years", (HttpContext http, int? years) => InCompany(http, tokens, store, c =>
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            var current = today.Month >= 4 ? today.Year : today.Year - 1;
            lock (c.Lock)
                return Ok(new JsonArray([.. Enumerable.Range(0, years ?? 10)
                    .Select(i => (JsonNode)Company.YearJson(c.Years.GetValueOrDefault(current - i), current - i))]));
        }));
        app.MapPost("/api/company-setup/financial-years/ensure", (HttpContext http, JsonObject body) => InCompany(http, tokens, store, c =>
        {
            if (body["startYear"] is not JsonValue v || !v.TryGetValue<int>(out var start))
                return Fail(400, "startYear must be a year such as 2025.");
            bool existed;
            lock (c.Lock) existed = c.Years.ContainsKey(start);
            var y = c.EnsureYear(start);
            return Ok(new JsonObject
            {
                ["year"] = Company.YearJson(y, start),
                ["message"] = existed ? $"{y.Name} already exists." : $"{y.Name} was created with 12 monthly periods.",
            });
        }));
        app.MapGet("/api/finance/financial-years", (HttpContext http) => InCompany(http, tokens, store, c =>
        {
            lock (c.Lock)
                return Ok(new JsonArray([.. c.Years.Values.OrderByDescending(y => y.StartYear).Select(y => (JsonNode)new JsonObject
                {
                    ["id"] = y.Id, ["yearName"] = y.Name, ["startDate"] = y.Start.ToString("yyyy-MM-dd"),
                    ["endDate"] = y.End.ToString("yyyy-MM-dd"), ["isClosed"] = false, ["isLocked"] = false,
                })]));
        }));
        app.MapGet("/api/AccountingMasters/ledger-accounts", (HttpContext http, int? page, int? pageSize) => InCompany(http, tokens, store, c =>
            Paged(c.Ledgers.Select(r => new JsonObject
            {
                ["ledgerName"] = r.GetValueOrDefault("Name"), ["ledgerCode"] = r.GetValueOrDefault("Code"),
                ["groupName"] = r.GetValueOrDefault("Group") ?? (r.GetValueOrDefault("Type") == "Vendor" ? "Sundry Creditors" : "Sundry Debtors"),
            }), page, pageSize)));
        app.MapGet("/api/AccountingMasters/account-groups", (HttpContext http, int? page, int? pageSize) => InCompany(http, tokens, store, c =>
            Paged(c.Groups.Select(r => new JsonObject
            {
                ["groupName"] = r.GetValueOrDefault("Name"), ["groupCode"] = r.GetValueOrDefault("Code"), ["parentGroup"] = r.GetValueOrDefault("Group"),
            }), page, pageSize)));
        app.MapGet("/api/company-setup/packages/schema", (HttpContext http) => InCompany(http, tokens, store, _ =>
            Ok(new JsonObject { ["sections"] = new JsonArray([.. DellSchema.All.Select(s => (JsonNode)new JsonObject { ["key"] = s.Key, ["title"] = s.Title })]) })));

        // ---- package jobs
        app.MapPost("/api/company-setup/packages/jobs", (HttpContext http, JsonObject package) => InCompany(http, tokens, store, c =>
        {
            var count = (package["sections"] as JsonObject)?.Sum(s => (s.Value as JsonArray)?.Count ?? 0) ?? 0;
            if (count > Jobs.MaxRecords) return Fail(413, $"The package has {count:N0} records; one import takes up to {Jobs.MaxRecords:N0}.");
            if (package["financialYearId"] is not JsonValue fy || !fy.TryGetValue<int>(out var fyId) || c.Years.Values.All(y => y.Id != fyId))
                return Fail(400, "The financial year of the package does not exist in this company.");
            return Ok(jobs.Start(c, package).ToJson());
        }));
        app.MapGet("/api/company-setup/packages/jobs/{id:guid}", (HttpContext http, Guid id) => InCompany(http, tokens, store, c =>
            jobs.Find(c, id) is { } job ? Ok(job.ToJson()) : Fail(404, "No such job.")));
        app.MapPost("/api/company-setup/packages/jobs/{id:guid}/cancel", (HttpContext http, Guid id) => InCompany(http, tokens, store, c =>
            jobs.Find(c, id) is { } job ? Ok(job.Cancel().ToJson()) : Fail(404, "No such job.")));

        Upload.Map(app, store, tokens);
        Insights.Map(app, store, tokens, config.GetValue("Job:StepMilliseconds", 400));
        return app;
    }

    public static IResult Paged(IEnumerable<JsonObject> rows, int? page, int? pageSize)
    {
        var all = rows.ToList();
        var size = pageSize ?? 50;
        var from = ((page ?? 1) - 1) * size;
        return Ok(new JsonObject { ["data"] = new JsonArray([.. all.Skip(from).Take(size)]), ["totalCount"] = all.Count, ["currentPage"] = page ?? 1, ["pageSize"] = size });
    }

    public static IResult Ok(JsonNode? data, string message = "Success") =>
        Results.Json(new JsonObject { ["success"] = true, ["message"] = message, ["errors"] = new JsonArray(), ["data"] = data });

    public static IResult Fail(int status, string message) =>
        Results.Json(new JsonObject { ["success"] = false, ["message"] = message, ["errors"] = new JsonArray(message), ["data"] = null }, statusCode: status);

    static IResult Signed(HttpContext http, Tokens tokens, Store store, Func<User, int?, IResult> then)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var claims = header.StartsWith("Bearer ") ? tokens.Read(header[7..], "access") : null;
        var user = claims is null ? null : store.Users.FirstOrDefault(u => u.Username == claims.User);
        return user is null ? Fail(401, "Sign in first.") : then(user, claims!.Company);
    }

    public static IResult InCompany(HttpContext http, Tokens tokens, Store store, Func<Company, IResult> then) =>
        Signed(http, tokens, store, (_, company) =>
            company is { } id && store.Companies.TryGetValue(id, out var c) ? then(c) : Fail(400, "Select a company first."));
}

/// <summary>HS256-signed JWTs: access tokens (with the company once one is selected) and refresh tokens.</summary>
public sealed class Tokens(string key, double accessMinutes)
{
    private readonly byte[] _key = Encoding.UTF8.GetBytes(key);

    public sealed record Claims(string User, int? Company);

    public string Access(string user, int? company) => Sign(new JsonObject
    {
        ["sub"] = user, ["typ"] = "access", ["company"] = company, ["jti"] = Guid.NewGuid().ToString("N"), ["exp"] = DateTimeOffset.UtcNow.AddMinutes(accessMinutes).ToUnixTimeSeconds(),
    });

    public string Refresh(string user) => Sign(new JsonObject
    {
        ["sub"] = user, ["typ"] = "refresh", ["jti"] = Guid.NewGuid().ToString("N"), ["exp"] = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
    });

    /// <summary>The claims of a well-signed, unexpired token of the kind; otherwise null.</summary>
    public Claims? Read(string? token, string kind)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 } || Mac(parts[0] + "." + parts[1]) != parts[2]) return null;
        var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!;
        if ((string?)payload["typ"] != kind || (long)payload["exp"]! < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        return new Claims((string)payload["sub"]!, (int?)payload["company"]);
    }

    private string Sign(JsonObject payload)
    {
        var head = Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8);
        var body = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return $"{head}.{body}.{Mac(head + "." + body)}";
    }

    private string Mac(string text) => Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(text)));
}
