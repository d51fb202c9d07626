// Stand-in web program: one host on this machine serving the stand-ins for the postcode web service,
// the card-terminal cloud and HMRC's VAT API. Their fixed data is in data.json beside it; their state
// lives in memory. test.sh starts it with --urls and the certificate it makes.
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;

// An error reply that has no body of its own gets a plain-text one, as from a web server or a gateway.
app.UseStatusCodePages();

// The stand-ins keep their state in memory and serve one request at a time.
var gate = new SemaphoreSlim(1);
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try { await next(context); } finally { gate.Release(); }
});

Postcoder.Map(app, data["postcoder"]!);
PaymentHost.Map(app, data["paymentHost"]!);
Hmrc.Map(app, data["hmrc"]!);

app.Run();
