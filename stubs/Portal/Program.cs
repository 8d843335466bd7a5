// Stand-in for the kiosk portal, which can't be had here. It serves only what MivaVel calls: the
// update manifest, the display page of a serial and the download page. Start it with, e.g.,
//   dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5080 --Version 5.1.0
using System.Text.Encodings.Web;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

// The version published in the manifest: above 5.0.0 the program offers an update.
var version = app.Configuration["Version"] ?? "5.0.0";

app.MapGet("/downloads/mivavel/latest.json", () => Results.Json(new { version }));

app.MapGet("/display.php", (HttpRequest request) =>
    Page("Display", $"Display del dispositivo {request.Query["serial_number"]}"));

app.MapGet("/download-renvevio.php", () =>
    Page("Download", $"Download di MivaVel {version}"));

app.Run();

static IResult Page(string title, string text) => Results.Content(
    $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head>"
    + $"<body><h1>{HtmlEncoder.Default.Encode(text)}</h1></body></html>",
    "text/html; charset=utf-8");
