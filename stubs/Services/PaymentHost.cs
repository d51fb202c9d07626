// Stand-in for the card-terminal cloud host that clsPaymentSenseAPI calls: Basic authentication with
// an API key, the terminals in data.json, a stand-in terminal that reads the card and asks for a
// signature check on every transaction, and reports made from the terminal's transactions.
using System.Text;
using System.Text.Json.Nodes;

static class PaymentHost
{
    static readonly string[] Unfinished = { "pending", "signature_verification" };
    static readonly string[] ReportTypes = { "", "totals", "number", "details" };

    static IResult Error(int status, string text) =>
        Results.Json(new { error = new { messages = new[] { text } } }, statusCode: status);

    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    public static void Map(WebApplication app, JsonNode data)
    {
        var keys = data["apiKeys"]!.AsArray().Select(k => (string)k!).ToList();
        var terminals = data["terminals"]!.AsArray();
        var transactions = new Dictionary<string, List<JsonObject>>();
        var reports = new Dictionary<string, JsonObject>();
        var pac = app.MapGroup("/pac/terminals");

        // Every call needs Basic authentication as hostuser with a listed API key.
        pac.AddEndpointFilter(async (context, next) =>
        {
            string auth = context.HttpContext.Request.Headers.Authorization.ToString();
            string user = auth.StartsWith("Basic ") ? Encoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(6))) : "";
            if (!keys.Any(k => user == "hostuser:" + k)) return Error(401, "Invalid credentials.");
            return await next(context);
        });

        JsonNode? Terminal(string tid) => terminals.FirstOrDefault(t => (string)t!["id"]! == tid);
        IResult Unavailable(string tid) => Error(404, "Unavailable terminal or no data available for: " + tid);
        // The terminal's transactions, or null when it is unknown or offline.
        List<JsonObject>? Online(string tid)
        {
            var terminal = Terminal(tid);
            if (terminal == null || (string)terminal["status"]! == "offline") return null;
            if (!transactions.ContainsKey(tid)) transactions[tid] = new List<JsonObject>();
            return transactions[tid];
        }
        JsonObject? Pending(string tid) => Online(tid)?.FirstOrDefault(t => Unfinished.Contains((string)t["state"]!));

        pac.MapGet("", () => Results.Json(new JsonObject { ["data"] = new JsonArray(terminals.Select(t => View(t!, Pending((string)t!["id"]!))).ToArray()) }));

        pac.MapGet("/{tid}", (string tid) =>
            Terminal(tid) is JsonNode terminal ? Results.Json(View(terminal, Pending(tid))) : Unavailable(tid));

        pac.MapGet("/{tid}/transactions", (string tid) =>
        {
            if (Online(tid) == null) return Unavailable(tid);
            var pending = Pending(tid);
            return Results.Json(new JsonObject { ["data"] = new JsonArray(pending == null ? new JsonNode[0] : new JsonNode[] { pending.DeepClone() }) });
        });

        pac.MapPost("/{tid}/transactions", async (string tid, HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!;
            var list = Online(tid);
            if (list == null) return Unavailable(tid);
            string type = (string?)body["transactionType"] ?? "";
            int amount = (int?)body["amount"] ?? 0;
            if (type != "sale" && type != "refund") return Error(422, "transactionType: Invalid value.");
            if (amount < 1 || amount > 99999999) return Error(422, "amount: Must be between 1 and 99999999");
            var pending = Pending(tid);
            if (pending != null)
                return Error(423, (string)pending["state"]! == "pending" ? "Terminal is busy" : "Terminal is busy, waiting for the last transaction's signature to be verified");
            var transaction = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"), ["type"] = type, ["state"] = "pending", ["amount"] = amount,
                ["currency"] = (string?)body["currencyCode"], ["createdOn"] = Now(), ["signatureRequired"] = false,
            };
            list.Add(transaction);
            return Results.Json(transaction);
        });

        JsonObject? Transaction(string tid, string id) => Online(tid)?.FirstOrDefault(t => (string)t["id"]! == id);

        pac.MapGet("/{tid}/transactions/{id}", (string tid, string id) =>
        {
            // A transaction moves on only when it is read: the first read after the sale turns
            // pending into signature_verification, whereas a real terminal moves on when the
            // customer presents the card, whether or not anyone polls.
            var transaction = Transaction(tid, id);
            if (transaction == null) return Unavailable(tid);
            // The terminal reads the card: every card here asks for a signature check.
            if ((string)transaction["state"]! == "pending")
            {
                transaction["state"] = "signature_verification";
                transaction["signatureRequired"] = true;
            }
            return Results.Json(transaction);
        });

        pac.MapDelete("/{tid}/transactions/{id}", (string tid, string id) =>
        {
            var transaction = Transaction(tid, id);
            if (transaction == null) return Unavailable(tid);
            if ((string)transaction["state"]! != "pending") return Error(422, "Unable to cancel the transaction");
            transaction["state"] = "cancelled";
            return Results.Json(transaction);
        });

        pac.MapPut("/{tid}/transactions/{id}/signature", async (string tid, string id, HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!;
            var transaction = Transaction(tid, id);
            if (transaction == null) return Unavailable(tid);
            if ((string)transaction["state"]! != "signature_verification") return Error(422, "When required, signatures must be verified within 80 seconds");
            transaction["state"] = (bool?)body["approved"] == true ? "successful" : "declined";
            return Results.Json(transaction);
        });

        pac.MapPost("/{tid}/reports", async (string tid, HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!;
            if (Online(tid) == null) return Unavailable(tid);
            string type = (string?)body["reportType"] ?? "";
            if (!ReportTypes.Contains(type)) return Error(422, "Invalid report type");
            var report = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"), ["terminalId"] = tid, ["type"] = type == "" ? "EOD" : type,
                ["state"] = "pending", ["createdOn"] = Now(),
            };
            reports[(string)report["id"]!] = report;
            return Results.Json(report);
        });

        pac.MapGet("/{tid}/reports/{id}", (string tid, string id) =>
        {
            var list = Online(tid);
            if (list == null || !reports.TryGetValue(id, out var report) || (string)report["terminalId"]! != tid) return Unavailable(tid);
            // The terminal builds the report on the first read.
            if ((string)report["state"]! == "pending")
            {
                report["state"] = "complete";
                return Error(409, "Report not ready");
            }
            string Totals(string type)
            {
                var done = list.Where(t => (string)t["type"]! == type && (string)t["state"]! == "successful").ToList();
                return $"<{type} count=\"{done.Count}\" total=\"{done.Sum(t => (int)t["amount"]!)}\" />";
            }
            return Results.Json(new { data = $"<ConnectReport type=\"{report["type"]}\" terminalId=\"{tid}\">{Totals("sale")}{Totals("refund")}</ConnectReport>" });
        });
    }

    // A terminal as the host shows it: busy while it has an unfinished transaction.
    static JsonNode View(JsonNode terminal, JsonObject? pending)
    {
        var view = terminal.DeepClone();
        if (pending != null) view["status"] = "busy";
        return view;
    }
}
