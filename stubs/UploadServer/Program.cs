// Stand-in for the cloud model server: serves only POST /api/upload-model, the one call the
// program makes. Settings: ApiKey (the expected Bearer key) and StoragePath (where models land,
// default "uploads"). Start: dotnet run --project stubs/UploadServer -- --urls http://127.0.0.1:5080 --ApiKey <key>
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string apiKey = app.Configuration["ApiKey"] ?? "";
string storagePath = Path.GetFullPath(app.Configuration["StoragePath"] ?? "uploads");
string[] fields = { "title", "slug", "scale", "rotation", "spawn_x", "spawn_y", "spawn_z" };

app.MapPost("/api/upload-model", async (HttpRequest request) =>
{
    if (request.Headers.Authorization.ToString() != "Bearer " + apiKey)
        return Results.Json(new { error = "Invalid API key" }, statusCode: 401);

    var form = await request.ReadFormAsync();
    var model = form.Files["file"];
    if (model == null)
        return Results.Json(new { error = "Missing file part" }, statusCode: 400);

    string slug = form["slug"].ToString();
    string folder = Path.Combine(storagePath, slug);
    Directory.CreateDirectory(folder);
    foreach (var part in new[] { model, form.Files["mindFile"] })
    {
        if (part == null) continue;
        using var target = File.Create(Path.Combine(folder, Path.GetFileName(part.FileName)));
        await part.CopyToAsync(target);
    }
    var values = fields.ToDictionary(name => name, name => form[name].ToString());
    await File.WriteAllTextAsync(Path.Combine(folder, "fields.json"), JsonSerializer.Serialize(values));

    string viewerUrl = $"{request.Scheme}://{request.Host}/viewer.html?model={Uri.EscapeDataString(slug)}";
    return Results.Json(new { ok = true, slug, viewerUrl });
});

app.Run();
