// Stand-in for the portal that the agent posts to: the two routes the agent calls. Each writes
// the JSON body it receives to standard output as one line, "activity <json>" or "stats <json>",
// and answers 200; a body that is not JSON gets 400. It listens where --urls says.
using System.Text.Json;

var app = WebApplication.Create(args);

app.MapPost("/api/stats/postActivity", (HttpRequest request) => Record("activity", request));
app.MapPost("/api/stats/post", (HttpRequest request) => Record("stats", request));

app.Run();

static async Task<IResult> Record(string kind, HttpRequest request)
{
    try
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        Console.WriteLine($"{kind} {body.RootElement.GetRawText()}");
        return Results.Ok();
    }
    catch (JsonException)
    {
        return Results.BadRequest();
    }
}
