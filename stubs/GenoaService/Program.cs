// Stand-in for the Genoa service: answers 200 to a POST on any path, saves each multipart file into the folder
// that --uploads names, and prints the api, name and size of each. It listens where --urls says.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
string uploads = Directory.CreateDirectory(app.Configuration["uploads"] ?? "uploads").FullName;

app.MapPost("/{**api}", async (HttpRequest request, string api) =>
{
    if (request.HasFormContentType)
    {
        foreach (IFormFile file in (await request.ReadFormAsync()).Files)
        {
            await using (FileStream saved = File.Create(Path.Combine(uploads, Path.GetFileName(file.FileName))))
            {
                await file.CopyToAsync(saved);
            }
            Console.WriteLine($"{api} {file.FileName} {file.Length}");
        }
    }
    return Results.Ok();
});

Console.WriteLine($"Genoa service stand-in saving uploads to {uploads}");
app.Run();
