// Stand-in for HMRC's VAT API (sandbox and live) that clsMTDForVATAPI calls: OAuth sign-in for the
// applications in data.json, VAT obligations by calendar quarter, returns, liabilities, payments,
// the fraud-prevention header check, test organisations and the hello calls.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class Hmrc
{
    static readonly string[] Scopes = { "read:vat", "write:vat", "hello" };

    static IResult Error(int status, string code, string message, JsonArray? errors = null)
    {
        var body = new JsonObject { ["code"] = code, ["message"] = message };
        if (errors != null) body["errors"] = errors;
        return Results.Json(body, statusCode: status);
    }

    static IResult OAuthError(int status, string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: status);

    static string NewToken() => Guid.NewGuid().ToString("N");

    static bool Date(string? text, out DateTime date) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    static string Day(DateTime date) => date.ToString("yyyy-MM-dd");

    // The calendar quarter a period key such as 26A1 names: 2026, January to March.
    static (DateTime start, DateTime end)? Quarter(string key)
    {
        var match = Regex.Match(key, "^([0-9]{2})A([1-4])$");
        if (!match.Success) return null;
        var start = new DateTime(2000 + int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value) * 3 - 2, 1);
        return (start, start.AddMonths(3).AddDays(-1));
    }

    static string Key(DateTime start) => $"{start:yy}A{(start.Month + 2) / 3}";
    static DateTime Due(DateTime end) => end.AddDays(1).AddMonths(1).AddDays(6);
    static decimal Amount(JsonNode body, string name) => (decimal?)body[name] ?? 0;

    public static void Map(WebApplication app, JsonNode data)
    {
        var applications = data["applications"]!.AsArray();
        var codes = new Dictionary<string, (string client, string scope, string redirect)>();
        var refreshTokens = new Dictionary<string, (string client, string scope)>();
        // Tokens are only ever added, never expired, so they work until the stub stops even though
        // replies say expires_in 14400; HMRC's access tokens stop working after four hours.
        var userTokens = new HashSet<string>();
        var appTokens = new HashSet<string>();
        var returns = new Dictionary<string, JsonObject>();   // by VRN and period key
        var vrns = new HashSet<string>();                      // of the test organisations
        var random = new Random();

        string? Secret(string? client) => (string?)applications.FirstOrDefault(a => (string)a!["clientId"]! == client)?["clientSecret"];
        bool Bearer(HttpContext context, HashSet<string> tokens) =>
            tokens.Contains(context.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));

        // Every call but oauth/authorize, oauth/token and hello/world needs a token: an application
        // token (client_credentials) or a user's (sign-in).
        app.Use(async (context, next) =>
        {
            string path = context.Request.Path.Value ?? "";
            bool forApplication = path == "/hello/application" || path.StartsWith("/test/") || path.StartsWith("/create-test-user/");
            bool forUser = path == "/hello/user" || path.StartsWith("/organisations/vat/");
            if ((forApplication && !Bearer(context, appTokens)) || (forUser && !Bearer(context, userTokens)))
                await Error(401, "INVALID_CREDENTIALS", "Invalid Authentication information provided").ExecuteAsync(context);
            else
                await next(context);
        });

        app.MapGet("/oauth/authorize", (string? response_type, string? client_id, string? scope, string? redirect_uri) =>
        {
            // The whole scope text must equal one of the three scopes, so a request for several,
            // such as read:vat write:vat, is refused here, while HMRC accepts a space-separated
            // list.
            if (response_type != "code" || Secret(client_id) == null || !Scopes.Contains(scope) || redirect_uri != "urn:ietf:wg:oauth:2.0:oob")
                return OAuthError(400, "invalid_request", "Unknown client, scope or redirect URI");
            string code = NewToken();
            // A code stays usable until it is redeemed, with no time limit; HMRC's authorisation
            // codes expire ten minutes after they are issued.
            codes[code] = (client_id!, scope!, redirect_uri!);
            // No sign-in takes place: the page shows the code at once, where HMRC first has the
            // user sign in and grant authority.
            return Results.Content("<html><body><h1>Grant authority</h1><p>Copy this authorisation code into your software:</p>" +
                $"<p><code id=\"authorisation-code\">{code}</code></p></body></html>", "text/html");
        });

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!;
            string? client = (string?)body["client_id"];
            if (Secret(client) == null || Secret(client) != (string?)body["client_secret"])
                return OAuthError(401, "invalid_client", "Client authentication failed");
            string scope;
            switch ((string?)body["grant_type"])
            {
                case "client_credentials":
                    string appToken = NewToken();
                    appTokens.Add(appToken);
                    return Results.Json(new { access_token = appToken, scope = "", expires_in = 14400, token_type = "bearer" });
                case "authorization_code":
                    string code = (string?)body["code"] ?? "";
                    if (!codes.TryGetValue(code, out var grant) || grant.client != client || grant.redirect != (string?)body["redirect_uri"])
                        return OAuthError(400, "invalid_grant", "Authorization code is invalid, used or expired");
                    codes.Remove(code);
                    scope = grant.scope;
                    break;
                case "refresh_token":
                    string refresh = (string?)body["refresh_token"] ?? "";
                    if (!refreshTokens.TryGetValue(refresh, out var issued) || issued.client != client)
                        return OAuthError(400, "invalid_grant", "Refresh token is invalid, used or expired");
                    refreshTokens.Remove(refresh);
                    scope = issued.scope;
                    break;
                default:
                    return OAuthError(400, "unsupported_grant_type", "The grant type is not supported");
            }
            string access = NewToken(), next = NewToken();
            userTokens.Add(access);
            refreshTokens[next] = (client!, scope);
            return Results.Json(new { access_token = access, refresh_token = next, expires_in = 14400, scope, token_type = "bearer" });
        });

        app.MapGet("/hello/world", () => Results.Json(new { message = "Hello World" }));
        app.MapGet("/hello/application", () => Results.Json(new { message = "Hello Application" }));
        app.MapGet("/hello/user", () => Results.Json(new { message = "Hello User" }));

        // The VRN and from..to checks shared by the VAT calls; null when they pass.
        IResult? Invalid(string vrn, string? from, string? to, out DateTime start, out DateTime end)
        {
            end = default;
            if (!Regex.IsMatch(vrn, "^[0-9]{9}$")) { start = default; return Error(400, "VRN_INVALID", "The provided VRN is invalid"); }
            if (!Date(from, out start)) return Error(400, "INVALID_DATE_FROM", "Invalid date from");
            if (!Date(to, out end)) return Error(400, "INVALID_DATE_TO", "Invalid date to");
            if (end < start) return Error(400, "INVALID_DATE_RANGE", "Invalid date range");
            return null;
        }

        // The kept returns of a VRN whose quarter lies in start..end and whose net VAT is owed to HMRC.
        IEnumerable<(JsonObject vatReturn, DateTime start, DateTime end)> Owed(string vrn, DateTime start, DateTime end) =>
            returns.Where(r => r.Key.StartsWith(vrn + "/")).Select(r => (vatReturn: r.Value, period: Quarter((string)r.Value["periodKey"]!)!.Value))
                .Where(r => r.period.start >= start && r.period.end <= end && Amount(r.vatReturn, "totalVatDue") > Amount(r.vatReturn, "vatReclaimedCurrPeriod"))
                .Select(r => (r.vatReturn, r.period.start, r.period.end));

        app.MapGet("/organisations/vat/{vrn}/obligations", (string vrn, string? from, string? to, string? status) =>
        {
            if (Invalid(vrn, from, to, out var start, out var end) is IResult invalid) return invalid;
            if (status != null && status != "O" && status != "F") return Error(400, "INVALID_STATUS", "Invalid status");
            var obligations = new JsonArray();
            // Obligations come from the dates alone, one per calendar quarter that overlaps
            // from..to, with no limit on the range's length and no notice taken of
            // Gov-Test-Scenario; HMRC returns the organisation's own periods, picks them in the
            // sandbox by that header, and refuses ranges over 366 days.
            for (var quarter = new DateTime(start.Year, (start.Month + 2) / 3 * 3 - 2, 1); quarter <= end; quarter = quarter.AddMonths(3))
            {
                var last = quarter.AddMonths(3).AddDays(-1);
                var obligation = new JsonObject { ["periodKey"] = Key(quarter), ["start"] = Day(quarter), ["end"] = Day(last), ["due"] = Day(Due(last)) };
                if (returns.TryGetValue(vrn + "/" + Key(quarter), out var kept))
                {
                    obligation["status"] = "F";
                    obligation["received"] = (string?)kept["received"];
                }
                else obligation["status"] = "O";
                if (status == null || status == (string?)obligation["status"]) obligations.Add(obligation);
            }
            return Results.Json(new JsonObject { ["obligations"] = obligations });
        });

        app.MapPost("/organisations/vat/{vrn}/returns", async (string vrn, HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            if (!Regex.IsMatch(vrn, "^[0-9]{9}$")) return Error(400, "VRN_INVALID", "The provided VRN is invalid");
            if ((bool?)body["finalised"] != true) return Error(403, "NOT_FINALISED", "The return was not finalised");
            var errors = new JsonArray();
            decimal total = Amount(body, "totalVatDue");
            if (total != Amount(body, "vatDueSales") + Amount(body, "vatDueAcquisitions"))
                errors.Add(new JsonObject { ["code"] = "VAT_TOTAL_VALUE", ["message"] = "totalVatDue is not vatDueSales + vatDueAcquisitions", ["path"] = "/totalVatDue" });
            if (Amount(body, "netVatDue") != Math.Abs(total - Amount(body, "vatReclaimedCurrPeriod")))
                errors.Add(new JsonObject { ["code"] = "VAT_NET_VALUE", ["message"] = "netVatDue is not the difference between totalVatDue and vatReclaimedCurrPeriod", ["path"] = "/netVatDue" });
            if (errors.Count > 0) return Error(400, "INVALID_REQUEST", "Invalid request", errors);
            string key = (string?)body["periodKey"] ?? "";
            // Only the form of the key is checked, so a return is accepted for any quarter, while
            // HMRC refuses a period key that matches none of the organisation's open obligations.
            if (Quarter(key) == null) return Error(400, "PERIOD_KEY_INVALID", "Invalid period key");
            if (returns.ContainsKey(vrn + "/" + key)) return Error(403, "DUPLICATE_SUBMISSION", "The VAT return was already submitted for the given period");
            body.Remove("finalised");
            body["received"] = Day(DateTime.Today);
            returns[vrn + "/" + key] = body;
            return Results.Json(new
            {
                processingDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), formBundleNumber = random.NextInt64(100000000000, 999999999999).ToString(),
                paymentIndicator = "BANK", chargeRefNumber = "XM" + random.NextInt64(1000000000000, 9999999999999),
            }, statusCode: 201);
        });

        app.MapGet("/organisations/vat/{vrn}/returns/{periodKey}", (string vrn, string periodKey) =>
        {
            if (!returns.TryGetValue(vrn + "/" + periodKey, out var kept)) return Error(404, "NOT_FOUND", "The remote endpoint has indicated that no data can be found");
            var view = kept.DeepClone().AsObject();
            view.Remove("received");
            return Results.Json(view);
        });

        app.MapGet("/organisations/vat/{vrn}/liabilities", (string vrn, string? from, string? to) =>
        {
            if (Invalid(vrn, from, to, out var start, out var end) is IResult invalid) return invalid;
            var owed = Owed(vrn, start, end).Select(r => (JsonNode)new JsonObject
            {
                ["taxPeriod"] = new JsonObject { ["from"] = Day(r.start), ["to"] = Day(r.end) }, ["type"] = "VAT Return Debit Charge",
                ["originalAmount"] = r.vatReturn["netVatDue"]!.DeepClone(), ["outstandingAmount"] = r.vatReturn["netVatDue"]!.DeepClone(), ["due"] = Day(Due(r.end)),
            }).ToArray();
            if (owed.Length == 0) return Error(404, "NOT_FOUND", "The remote endpoint has indicated that no data can be found");
            return Results.Json(new JsonObject { ["liabilities"] = new JsonArray(owed) });
        });

        // There is no bank here: only the sandbox scenario MULTIPLE_PAYMENTS pays each liability in full on its due date.
        app.MapGet("/organisations/vat/{vrn}/payments", (HttpRequest request, string vrn, string? from, string? to) =>
        {
            if (Invalid(vrn, from, to, out var start, out var end) is IResult invalid) return invalid;
            var paid = request.Headers["Gov-Test-Scenario"] != "MULTIPLE_PAYMENTS" ? new JsonNode[0] : Owed(vrn, start, end)
                .Select(r => (JsonNode)new JsonObject { ["amount"] = r.vatReturn["netVatDue"]!.DeepClone(), ["received"] = Day(Due(r.end)) }).ToArray();
            if (paid.Length == 0) return Error(404, "NOT_FOUND", "The remote endpoint has indicated that no data can be found");
            return Results.Json(new JsonObject { ["payments"] = new JsonArray(paid) });
        });

        app.MapGet("/test/fraud-prevention-headers/validate", (HttpRequest request) =>
        {
            var errors = new JsonArray();
            // Only the desktop-app-direct header set is known here, so any other connection method
            // is reported invalid; HMRC's validator accepts other methods, each with its own set
            // of required headers.
            foreach (var (header, valid) in FraudPreventionRules)
            {
                string? value = request.Headers.TryGetValue(header, out var values) ? values.ToString() : null;
                string code = value == null ? "MISSING_HEADER" : value.Trim() == "" ? "EMPTY_HEADER" : valid(value) ? "" : "INVALID_HEADER";
                if (code != "")
                    errors.Add(new JsonObject { ["code"] = code, ["message"] = $"Header {header} is {code.Split('_')[0].ToLowerInvariant()}", ["headers"] = new JsonArray(header) });
            }
            if (errors.Count == 0) return Results.Json(new { code = "VALID_HEADERS", message = "All headers appear to be valid" });
            return Results.Json(new JsonObject { ["code"] = "INVALID_HEADERS", ["message"] = "At least 1 header is invalid", ["errors"] = errors });
        });

        app.MapPost("/create-test-user/organisations", () =>
        {
            string vrn;
            // The request body is never read, so the serviceNames a caller asks for change
            // nothing; every organisation gets a new VRN and the same fixed address.
            do vrn = random.Next(100000000, 999999999).ToString(); while (!vrns.Add(vrn));
            string userId = random.NextInt64(100000000000, 999999999999).ToString();
            return Results.Json(new
            {
                userId, password = NewToken().Substring(0, 12), userFullName = "Test Organisation " + userId, emailAddress = $"test{userId}@example.com",
                organisationDetails = new { name = "Test Organisation " + userId, address = new { line1 = "1 Test Street", line2 = "Testford", postcode = "TS1 1TS" } },
                vrn,
            }, statusCode: 201);
        });
    }

    // The mandatory headers the code builds, each with its rule for a present, non-empty value.
    static bool Pairs(string value, params string[] keys)
    {
        var pairs = value.Split('&').Select(p => p.Split('=')).ToList();
        return pairs.All(p => p.Length == 2 && p[0] != "" && p[1] != "") && keys.All(k => pairs.Any(p => p[0] == k));
    }

    static readonly (string header, Func<string, bool> valid)[] FraudPreventionRules =
    {
        ("Gov-Client-Connection-Method", v => v == "DESKTOP_APP_DIRECT"),
        ("Gov-Client-Device-ID", v => Guid.TryParse(Uri.UnescapeDataString(v), out _)),
        ("Gov-Client-User-IDs", v => Pairs(v)),
        ("Gov-Client-Timezone", v => Regex.IsMatch(v, "^UTC[+-][0-9]{2}:[0-9]{2}$")),
        ("Gov-Client-Local-IPs", v => v.Split(',').All(ip => IPAddress.TryParse(Uri.UnescapeDataString(ip), out _))),
        ("Gov-Client-Local-IPs-Timestamp", v => DateTime.TryParseExact(v, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)),
        ("Gov-Client-MAC-Addresses", v => v.Split(',').All(m => Regex.IsMatch(Uri.UnescapeDataString(m), "^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$"))),
        ("Gov-Client-Screens", v => v.Split(',').All(s => Pairs(s, "width", "height", "scaling-factor", "colour-depth"))),
        ("Gov-Client-Window-Size", v => Pairs(v, "width", "height")),
        ("Gov-Client-User-Agent", v => Pairs(v, "os-family", "os-version", "device-manufacturer", "device-model")),
        ("Gov-Vendor-Version", v => Pairs(v)),
        ("Gov-Vendor-Product-Name", v => true),
    };
}
