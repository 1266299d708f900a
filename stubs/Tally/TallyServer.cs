// Part of the Tally stand-in: the company list, and the GROUP, LEDGER, STOCKITEM and VOUCHER elements
// of the export file, vouchers kept to SVFROMDATE..SVTODATE.
using System.Globalization;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Tally;

public static class TallyServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var file = builder.Configuration["file"] ?? throw new ArgumentException("Give the Tally XML export file with --file.");
        var export = XDocument.Load(file);
        var company = export.Descendants("SVCURRENTCOMPANY").Select(e => e.Value.Trim()).FirstOrDefault(n => n.Length > 0)
                      ?? Path.GetFileNameWithoutExtension(file);
        var app = builder.Build();
        if (builder.Configuration["urls"] is null) app.Urls.Add("http://127.0.0.1:9000");

        app.MapPost("/", async (HttpRequest request) =>
        {
            var ask = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            string? Var(string name) => ask.Descendants(name).FirstOrDefault()?.Value.Trim();
            var type = Var("TYPE") is "Collection" ? ask.Descendants("COLLECTION").Elements("TYPE").FirstOrDefault()?.Value.Trim() : null;
            var collection = new XElement("COLLECTION");
            // Only collection exports get data here. Tally itself also answers data, object and
            // function requests.
            if (type is null)
                return Reply(new XElement("LINEERROR", "Only collection exports are answered here."));
            if (type.Equals("Company", StringComparison.OrdinalIgnoreCase))
                collection.Add(new XElement("COMPANY", new XAttribute("NAME", company), new XElement("NAME", company)));
            else if (Var("SVCURRENTCOMPANY") is { } wanted && !wanted.Equals(company, StringComparison.OrdinalIgnoreCase))
                return Reply(new XElement("LINEERROR", $"Could not find Company '{wanted}'."));
            else
            {
                var element = type.ToUpperInvariant();
                DateOnly? from = Date(Var("SVFROMDATE")), to = Date(Var("SVTODATE"));
                foreach (var e in export.Descendants(element).Where(e => e.Parent?.Name == "TALLYMESSAGE"))
                {
                    if (element == "VOUCHER" && DateOnly.TryParseExact(e.Element("DATE")?.Value.Trim(), "yyyyMMdd", out var d)
                        && (d < from || d > to)) continue;
                    collection.Add(new XElement(e));
                }
            }
            return Reply(collection);
        });
        return app;
    }

    private static DateOnly? Date(string? s) =>
        DateOnly.TryParseExact(s, "d-MMM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static IResult Reply(XElement data) =>
        Results.Text(new XElement("ENVELOPE", new XElement("HEADER", new XElement("VERSION", 1), new XElement("STATUS", data.Name == "LINEERROR" ? 0 : 1)),
            new XElement("BODY", new XElement("DATA", data))).ToString(), "text/xml");
}
