// Stands in for the licence server the "X" programs ask before they run, on http://127.0.0.1:8091.
// POST / with {"bot": "...", "key": "..."} answers {"active": false, "errorMessage": "..."}: this
// server knows no keys, so it refuses every one.
public static class License {
    public record Request(string? Bot, string? Key);

    public static void Map(WebApplication app) {
        var api = app.Listen("http://127.0.0.1:8091");

        api.MapPost("/", (Request request) => Results.Json(new { active = false, errorMessage = "license key is not valid" }));
    }
}
