/*
 * A client for the online account's JSON endpoint. Every call appends an action query to BaseUrl
 * and treats a reply as successful only when the HTTP status is a success and the body's "ok" is
 * JSON true. LoginAsync stores the bearer Token and the parsed Account. The status, licence and
 * send-message calls require that token, send it with this computer's hash and name, and replace
 * Account with the account data returned. Failures surface as InvalidOperationException carrying
 * the server's message or a fixed fallback, and LogoutAsync clears the local session even when its
 * request fails.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Services;

public sealed class DesktopApiService
{
    /// <summary>
    /// One client serves the whole instance, and the 20-second timeout applies to every request. A
    /// timeout surfaces as HttpClient's cancellation exception, not as the
    /// InvalidOperationException used for replies the server rejects.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Actions are appended with "?action=", so the value must not already carry a query string.
    /// </summary>
    public string BaseUrl { get; set; } = "https://service.example/public/desktop_api.php";
    public string Token { get; private set; } = string.Empty;
    public RemoteAccount? Account { get; private set; }
    /// <summary>
    /// Requires both a non-blank token and a parsed account. LogoutAsync clears both.
    /// </summary>
    public bool IsConnected => !string.IsNullOrWhiteSpace(Token) && Account != null;

    /// <summary>
    /// Needs no token, so it also works before sign-in. Missing fields become empty strings or 0.
    /// mandatory counts only when it is the JSON literal true, and size_bytes only when it is a
    /// JSON number, so a string "true" or "1024" reads as false or 0.
    /// </summary>
    public async Task<DesktopUpdateInfo> GetUpdateInfoAsync()
    {
        using var response = await _http.GetAsync(BaseUrl + "?action=update_info");
        // The body is parsed before the status check so that an error reply's message can be
        // shown. A body that is not JSON, even on an error status, becomes the generic
        // invalid-reply error instead.
        using var doc = await ReadJsonAsync(response);
        if (!response.IsSuccessStatusCode || !ReadOk(doc.RootElement))
            throw new InvalidOperationException(ReadMessage(doc.RootElement, "Güncelleme bilgisi alınamadı."));

        var root = doc.RootElement;
        return new DesktopUpdateInfo
        {
            Version = root.TryGetProperty("version", out var version) ? version.GetString() ?? string.Empty : string.Empty,
            Mandatory = root.TryGetProperty("mandatory", out var mandatory) && mandatory.ValueKind == JsonValueKind.True,
            ReleaseNotes = root.TryGetProperty("release_notes", out var notes) ? notes.GetString() ?? string.Empty : string.Empty,
            CurrentFeatures = root.TryGetProperty("current_features", out var features) ? features.GetString() ?? string.Empty : string.Empty,
            SizeBytes = root.TryGetProperty("size_bytes", out var size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : 0,
            Sha256 = root.TryGetProperty("sha256", out var sha) ? sha.GetString() ?? string.Empty : string.Empty,
            DownloadUrl = root.TryGetProperty("download_url", out var url) ? url.GetString() ?? string.Empty : string.Empty,
            FileType = root.TryGetProperty("file_type", out var fileType) ? fileType.GetString() ?? string.Empty : string.Empty
        };
    }

    /// <summary>
    /// Sends the credentials together with this computer's name and hash.
    /// </summary>
    public async Task<RemoteAccount> LoginAsync(string login, string password)
    {
        var endpoint = BaseUrl + "?action=login";
        using var response = await _http.PostAsJsonAsync(endpoint, new
        {
            login,
            password,
            device_name = DeviceIdentityService.DeviceName,
            device_id = DeviceIdentityService.DeviceHash
        });
        using var doc = await ReadJsonAsync(response);
        if (!response.IsSuccessStatusCode || !ReadOk(doc.RootElement))
            throw new InvalidOperationException(ReadMessage(doc.RootElement, "Giriş başarısız."));

        // Token is read with GetProperty, so an ok reply without "token" throws
        // KeyNotFoundException. Token is set before ParseAccount runs, so if parsing then fails,
        // the new token stays while Account keeps its old value.
        Token = doc.RootElement.GetProperty("token").GetString() ?? string.Empty;
        Account = ParseAccount(doc.RootElement);
        return Account;
    }

    public async Task<RemoteAccount> RefreshAsync()
    {
        // Throws before any network call when no token is stored.
        EnsureToken();
        using var req = AuthorizedRequest(HttpMethod.Get, BaseUrl + "?action=status");
        using var response = await _http.SendAsync(req);
        using var doc = await ReadJsonAsync(response);
        if (!response.IsSuccessStatusCode || !ReadOk(doc.RootElement))
            throw new InvalidOperationException(ReadMessage(doc.RootElement, "Hesap bilgileri alınamadı."));

        Account = ParseAccount(doc.RootElement);
        return Account;
    }

    public async Task<RemoteAccount> ActivateLicenseAsync()
    {
        EnsureToken();
        using var req = AuthorizedRequest(HttpMethod.Post, BaseUrl + "?action=activate_license");
        req.Content = JsonContent.Create(new
        {
            device_id = DeviceIdentityService.DeviceHash,
            device_name = DeviceIdentityService.DeviceName
        });
        using var response = await _http.SendAsync(req);
        using var doc = await ReadJsonAsync(response);
        if (!response.IsSuccessStatusCode || !ReadOk(doc.RootElement))
            throw new InvalidOperationException(ReadMessage(doc.RootElement, "Desktop lisansı etkinleştirilemedi."));

        Account = ParseAccount(doc.RootElement);
        return Account;
    }

    public async Task<RemoteAccount> DeactivateLicenseAsync()
    {
        EnsureToken();
        using var req = AuthorizedRequest(HttpMethod.Post, BaseUrl + "?action=deactivate_license");
        req.Content = JsonContent.Create(new { device_id = DeviceIdentityService.DeviceHash });
        using var response = await _http.SendAsync(req);
        using var doc = await ReadJsonAsync(response);
        if (!response.IsSuccessStatusCode || !ReadOk(doc.RootElement))
            throw new InvalidOperationException(ReadMessage(doc.RootElement, "Desktop lisansı bu bilgisayardan kaldırılamadı."));

        Account = ParseAccount(doc.RootElement);
        return Account;
    }

    /// <summary>
    /// Each debt item is flattened into the server's shape: dates become dd.MM.yyyy, a missing due
    /// date becomes an empty string, and only the first 100 items are sent, with the rest dropped
    /// without notice. The channel becomes "email" only when it equals "E-posta", ignoring case.
    /// Every other value, including "SMS", is sent as "sms".
    /// </summary>
    public async Task<RemoteSendResult> SendMessageAsync(string channel, string recipient, string subject, string message, string customerName = "", IEnumerable<DebtReminderItem>? debtItems = null, string companyName = "")
    {
        EnsureToken();
        // A new request_id is made on every call, so when the caller resends the same message it
        // goes with a different id.
        var requestId = Guid.NewGuid().ToString("N");
        var items = (debtItems ?? Array.Empty<DebtReminderItem>())
            .Select(x => new
            {
                date = x.DebtDate.ToString("dd.MM.yyyy"),
                description = x.Description,
                product_service_name = x.ProductServiceName,
                due_date = x.DueDate?.ToString("dd.MM.yyyy") ?? string.Empty,
                installment = x.InstallmentLabel,
                amount = x.Amount,
                paid = x.PaidAmount,
                remaining = x.RemainingAmount
            })
            .Take(100)
            .ToArray();

        using var req = AuthorizedRequest(HttpMethod.Post, BaseUrl + "?action=send_message");
        req.Content = JsonContent.Create(new
        {
            request_id = requestId,
            channel = string.Equals(channel, "E-posta", StringComparison.OrdinalIgnoreCase) ? "email" : "sms",
            recipient,
            subject,
            message,
            customer_name = customerName ?? string.Empty,
            company_name = companyName ?? string.Empty,
            debt_items = items
        });
        using var response = await _http.SendAsync(req);
        using var doc = await ReadJsonAsync(response);
        if (!response.IsSuccessStatusCode || !ReadOk(doc.RootElement))
            throw new InvalidOperationException(ReadMessage(doc.RootElement, "Mesaj gönderilemedi."));

        // The success reply is parsed as an account too, so Account reflects the credit counts
        // returned after sending. The reply's message, or a fixed fallback, is returned with it.
        Account = ParseAccount(doc.RootElement);
        return new RemoteSendResult
        {
            Message = ReadMessage(doc.RootElement, "Gönderim başarılı."),
            Account = Account
        };
    }

    /// <summary>
    /// With no token there is nothing to end remotely, so only Account is cleared. Otherwise the
    /// logout request is sent without reading its reply, and any exception, a timeout included, is
    /// swallowed so that Token and Account are always cleared.
    /// </summary>
    public async Task LogoutAsync()
    {
        if (string.IsNullOrWhiteSpace(Token))
        {
            Account = null;
            return;
        }

        try
        {
            using var req = AuthorizedRequest(HttpMethod.Post, BaseUrl + "?action=logout");
            using var response = await _http.SendAsync(req);
        }
        catch
        {
            // Ağ yoksa bile yerel oturum kaldırılır.
        }
        Token = string.Empty;
        Account = null;
    }

    /// <summary>
    /// The token is copied when the request is built, so a request built before logout still
    /// carries the old token. The device headers are added without format validation, so an unusual
    /// machine name does not make adding them throw.
    /// </summary>
    private HttpRequestMessage AuthorizedRequest(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url)
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token) }
        };
        req.Headers.TryAddWithoutValidation("X-YT-Device-ID", DeviceIdentityService.DeviceHash);
        req.Headers.TryAddWithoutValidation("X-YT-Device-Name", DeviceIdentityService.DeviceName);
        return req;
    }

    private void EnsureToken()
    {
        if (string.IsNullOrWhiteSpace(Token))
            throw new InvalidOperationException("Önce service.example hesabınıza giriş yapın.");
    }

    /// <summary>
    /// Reads the whole body as text first. Any parse failure, including an empty body, is replaced
    /// by one generic message, so raw server text is never shown. Callers own the returned document
    /// and dispose of it.
    /// </summary>
    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response)
    {
        var raw = await response.Content.ReadAsStringAsync();
        try
        {
            return JsonDocument.Parse(raw);
        }
        catch
        {
            throw new InvalidOperationException("Sunucudan geçersiz cevap geldi.");
        }
    }

    /// <summary>
    /// Only the JSON literal true counts as success; "true" as a string or the number 1 is a
    /// failure.
    /// </summary>
    private static bool ReadOk(JsonElement root)
        => root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A JSON null message falls back to the default. A message that is neither a string nor null
    /// makes GetString throw InvalidOperationException.
    /// </summary>
    private static string ReadMessage(JsonElement root, string fallback)
        => root.TryGetProperty("message", out var msg) ? msg.GetString() ?? fallback : fallback;

    /// <summary>
    /// The user, credits and license objects and their core fields are required: a missing one
    /// throws KeyNotFoundException and a wrong type throws InvalidOperationException.
    /// HasDesktopLicense uses "owned" when present, otherwise "licensed". SelfTransferEnabled is
    /// true unless the field is JSON false. For example, license {"licensed": true} gives
    /// HasDesktopLicense true, LicenseId 0, LicenseLast4 "" and LicenseNeedsActivation false.
    /// </summary>
    private static RemoteAccount ParseAccount(JsonElement root)
    {
        var user = root.GetProperty("user");
        var credits = root.GetProperty("credits");
        var license = root.GetProperty("license");
        return new RemoteAccount
        {
            UserId = user.GetProperty("id").GetInt32(),
            Name = user.GetProperty("name").GetString() ?? string.Empty,
            Email = user.GetProperty("email").GetString() ?? string.Empty,
            SmsCredit = credits.GetProperty("sms").GetInt32(),
            EmailCredit = credits.GetProperty("email").GetInt32(),
            HasDesktopLicense = license.TryGetProperty("owned", out var owned)
                ? owned.GetBoolean()
                : license.GetProperty("licensed").GetBoolean(),
            IsLicensed = license.GetProperty("licensed").GetBoolean(),
            LicenseId = license.TryGetProperty("id", out var licenseId) && licenseId.ValueKind == JsonValueKind.Number
                ? licenseId.GetInt64()
                : 0,
            LicenseLast4 = license.TryGetProperty("last4", out var last4) ? last4.GetString() ?? string.Empty : string.Empty,
            LicenseDeviceName = license.TryGetProperty("device_name", out var deviceName) && deviceName.ValueKind != JsonValueKind.Null
                ? deviceName.GetString() ?? string.Empty
                : string.Empty,
            LicenseNeedsActivation = license.TryGetProperty("needs_activation", out var needsActivation) && needsActivation.GetBoolean(),
            SelfTransferEnabled = !license.TryGetProperty("self_transfer_enabled", out var transfer)
                || transfer.ValueKind != JsonValueKind.False,
            IsPremium = user.GetProperty("premium").GetBoolean(),
            PremiumUntil = user.TryGetProperty("premium_until", out var until) && until.ValueKind != JsonValueKind.Null
                ? until.GetString() ?? string.Empty
                : string.Empty
        };
    }
}
