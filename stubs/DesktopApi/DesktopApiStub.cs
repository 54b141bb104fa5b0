/*
 * STAND-IN for the online account server behind DesktopApiService, which can't be had here. A
 * small minimal-API program that answers desktop_api.php?action=... in the JSON shape the program
 * reads: sign-in with the accounts in accounts.json, account status for a session token, SMS and
 * e-mail sending that spends one credit of its channel and writes the message to the console,
 * logout, and update info for an installer lying in its updates folder, which it also serves. As a
 * licence server it always refuses: every account answers licensed false and owned false, and
 * activation and removal fail. Accounts and credits live in memory from the file; sessions end
 * with the process.
 *
 * dotnet run --project stubs/DesktopApi -- --urls http://127.0.0.1:5080
 * (--DataDirectory=DIR reads accounts.json and updates/ from DIR instead of the project folder)
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelneVel.DesktopApi;

public sealed class StubAccount
{
    public int Id { get; set; }
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public bool Premium { get; set; }
    public string? PremiumUntil { get; set; }
    public int SmsCredit { get; set; }
    public int EmailCredit { get; set; }
}

public static class DesktopApiStub
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var dataDirectory = app.Configuration["DataDirectory"] ?? app.Environment.ContentRootPath;
        var accounts = JsonSerializer.Deserialize<List<StubAccount>>(
            File.ReadAllText(Path.Combine(dataDirectory, "accounts.json")),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }) ?? [];
        var updatesDirectory = Path.Combine(dataDirectory, "updates");
        var sessions = new ConcurrentDictionary<string, StubAccount>();

        app.MapMethods("/desktop_api.php", ["GET", "POST"], async (HttpContext context) =>
        {
            var request = context.Request;
            var body = request.HasJsonContentType() ? await request.ReadFromJsonAsync<JsonElement>() : default;
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.OrdinalIgnoreCase).Trim();
            sessions.TryGetValue(token, out var session);

            switch (request.Query["action"].ToString())
            {
                case "login":
                    var login = Text(body, "login");
                    var account = accounts.FirstOrDefault(x => string.Equals(x.Login, login, StringComparison.OrdinalIgnoreCase) && x.Password == Text(body, "password"));
                    if (account is null) return Fail(401, "Kullanıcı adı veya şifre hatalı.");
                    var newToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                    sessions[newToken] = account;
                    return AccountReply(account, "Giriş başarılı.", newToken);
                case "status":
                    return session is null ? SessionExpired() : AccountReply(session, "Hesap bilgileri güncel.");
                case "activate_license":
                    return session is null ? SessionExpired() : Fail(403, "Bu hesaba tanımlı bir Desktop lisansı bulunmuyor.");
                case "deactivate_license":
                    return session is null ? SessionExpired() : Fail(403, "Bu bilgisayarda kaldırılacak bir Desktop lisansı bulunmuyor.");
                case "send_message":
                    if (session is null) return SessionExpired();
                    var channel = Text(body, "channel") == "email" ? "email" : "sms";
                    var recipient = Text(body, "recipient");
                    var message = Text(body, "message");
                    if (recipient.Length == 0 || message.Length == 0) return Fail(400, "Alıcı ve mesaj alanları zorunludur.");
                    lock (session)
                    {
                        if ((channel == "sms" ? session.SmsCredit : session.EmailCredit) <= 0)
                            return Fail(402, channel == "sms" ? "Yeterli SMS krediniz bulunmuyor." : "Yeterli e-posta krediniz bulunmuyor.");
                        if (channel == "sms") session.SmsCredit--; else session.EmailCredit--;
                    }
                    Console.WriteLine($"[{channel}] {session.Login} -> {recipient} | {Text(body, "subject")} | {message}");
                    return AccountReply(session, channel == "sms" ? "SMS gönderildi." : "E-posta gönderildi.");
                case "logout":
                    sessions.TryRemove(token, out _);
                    return Results.Json(new { ok = true, message = "Oturum kapatıldı." });
                case "update_info":
                    return UpdateInfo(request, updatesDirectory);
                default:
                    return Fail(400, "Bilinmeyen işlem.");
            }
        });

        app.MapGet("/updates/{file}", (string file) =>
        {
            var path = Path.Combine(updatesDirectory, Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });

        return app;
    }

    /// <summary>
    /// The newest installer named like PelneVel_Setup_1.13.0.msi; an empty version when none lies
    /// in the folder.
    /// </summary>
    private static IResult UpdateInfo(HttpRequest request, string updatesDirectory)
    {
        var newest = (Directory.Exists(updatesDirectory) ? Directory.GetFiles(updatesDirectory) : [])
            .Select(path => (Path: path, Match: Regex.Match(Path.GetFileName(path), @"(\d+(?:\.\d+)+)\.(msi|exe)$", RegexOptions.IgnoreCase)))
            .Where(x => x.Match.Success)
            .OrderByDescending(x => Version.Parse(x.Match.Groups[1].Value))
            .FirstOrDefault();
        if (newest.Path is null) return Results.Json(new { ok = true, version = "" });

        using var stream = File.OpenRead(newest.Path);
        return Results.Json(new
        {
            ok = true,
            version = newest.Match.Groups[1].Value,
            mandatory = false,
            release_notes = $"PelneVel Desktop {newest.Match.Groups[1].Value}",
            current_features = "",
            size_bytes = stream.Length,
            sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
            download_url = $"{request.Scheme}://{request.Host}/updates/{Path.GetFileName(newest.Path)}",
            file_type = newest.Match.Groups[2].Value.ToLowerInvariant()
        });
    }

    private static IResult AccountReply(StubAccount account, string message, string? token = null) => Results.Json(new
    {
        ok = true,
        message,
        token,
        user = new { id = account.Id, name = account.Name, email = account.Email, premium = account.Premium, premium_until = account.PremiumUntil },
        credits = new { sms = account.SmsCredit, email = account.EmailCredit },
        license = new { licensed = false, owned = false, id = (long?)null, last4 = "", device_name = (string?)null, needs_activation = false, self_transfer_enabled = false }
    });

    private static IResult SessionExpired() => Fail(401, "Oturumunuz sona erdi. Lütfen yeniden giriş yapın.");

    private static IResult Fail(int status, string message) => Results.Json(new { ok = false, message }, statusCode: status);

    private static string Text(JsonElement body, string name)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
}
