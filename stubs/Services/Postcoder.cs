// Stand-in for the postcode web service that clsWebPostcodeAPI calls: account keys with a credit
// balance and an expiry date, postcode validation, account status and UK address lookup in pages.
using System.Text.Json.Nodes;
using System.Xml.Linq;

static class Postcoder
{
    const int PageSize = 3;

    static string Plain(string s) => s.Replace(" ", "").ToUpperInvariant();

    static IResult Xml(XElement root) =>
        Results.Content("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + root.ToString(SaveOptions.DisableFormatting), "application/xml");

    public static void Map(WebApplication app, JsonNode data)
    {
        var accounts = data["accounts"]!.AsArray();
        var addresses = data["addresses"]!.AsArray();

        // The account for a key, or null when the key is unknown, expired or out of credit.
        JsonNode? Account(string key)
        {
            var account = accounts.FirstOrDefault(a => (string)a!["key"]! == key);
            if (account == null || DateTime.Parse((string)account["expires"]!) < DateTime.Now || (int)account["balance"]! <= 0) return null;
            return account;
        }

        app.MapGet("/pcw/{key}/codepoint/validatepostcode/{postcode}", (string key, string postcode) =>
        {
            if (Account(key) == null) return Results.StatusCode(403);
            // Only postcodes listed in data.json count as valid, so a real, well-formed UK
            // postcode missing from that list gives false, unlike the live service, which checks
            // against the UK postcode data.
            bool known = addresses.Any(a => Plain((string)a!["postcode"]!) == Plain(postcode));
            return Results.Content(known ? "true" : "false", "application/json");
        });

        app.MapGet("/pcw/{key}/status", (string key) =>
        {
            var account = Account(key);
            if (account == null) return Results.StatusCode(403);
            return Xml(new XElement("status",
                new XElement("account", key), new XElement("name", (string)account["name"]!),
                new XElement("balance", (int)account["balance"]!), new XElement("expires", (string)account["expires"]!)));
        });

        app.MapGet("/pcw/{key}/address/UK/{term}", (string key, string term, int? page, bool? postcodeonly, int? lines) =>
        {
            var account = Account(key);
            if (account == null) return Results.StatusCode(403);
            account["balance"] = (int)account["balance"]! - 1;
            var found = addresses.Where(a => Plain((string)a!["postcode"]!) == Plain(term) || (postcodeonly != true &&
                a["lines"]!.AsArray().Append(a["town"]).Any(l => ((string)l!).Contains(term, StringComparison.OrdinalIgnoreCase)))).ToList();
            int from = (page ?? 0) * PageSize;
            var onPage = found.Skip(from).Take(PageSize).Select(a =>
            {
                // The address's lines folded into as many as the caller asks for; the last takes the rest.
                var given = a!["lines"]!.AsArray().Select(l => (string)l!).ToList();
                int max = Math.Max(1, lines ?? 2);
                var folded = given.Take(max - 1).ToList();
                if (given.Count >= max) folded.Add(string.Join(", ", given.Skip(max - 1)));
                var address = new XElement("Address");
                if (a["organisation"] != null) address.Add(new XElement("organisation", (string)a["organisation"]!));
                address.Add(folded.Select((l, i) => new XElement("line" + (i + 1), l)));
                address.Add(new XElement("town", (string)a["town"]!), new XElement("county", (string)a["county"]!),
                    new XElement("postcode", (string)a["postcode"]!));
                return address;
            }).ToList();
            if (from + PageSize < found.Count)
                onPage.Last().Add(new XElement("morevalues", "true"), new XElement("nextpage", (page ?? 0) + 1),
                    new XElement("totalresults", found.Count));
            return Xml(new XElement("PostcodeSearch", new XElement("Addresses", onPage)));
        });
    }
}
