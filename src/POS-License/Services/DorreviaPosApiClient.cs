/*
 * Wraps the JSON-over-HTTP portal API that a point-of-sale install uses for licence login, session
 * checks, staff, role and installation administration, shared bills and backups. Each request
 * method trims the base URL, appends an endpoint path and POSTs JSON, or multipart for the two
 * uploads. The reply's "ok" field becomes a tuple or result object. Most calls share one static
 * 30-second HttpClient and send this computer's id from MachineIdProvider. The admin and
 * permission calls all go through PostSuperAdminAsync, which hands back the parsed root for
 * per-call field readers and FormatSuperAdminError. Send and parse failures come back as error
 * text, not exceptions.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BillingApp.Helpers;
using BillingApp.Models;

namespace BillingApp.Services;

/// <summary>POS on client shop PC — validate against DorreVia master PHP API.</summary>
public static class DorreviaPosApiClient
{
    /// <summary>
    /// Used by every call except the backup upload, the sync report upload and the download. Its
    /// 30-second timeout bounds each send made on it, which is why those three transfers build
    /// their own clients with minute-scale timeouts. It lives for the whole process, so its
    /// connections are reused across calls.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Shared PHP int helper (number or numeric string).</summary>
    private static int JsonInt(JsonElement el, string name)
    {
        // A missing or JSON null field gives 0, so a caller cannot tell an absent id from a real
        // zero. ParseInstallation uses this to read installation ids.
        if (!el.TryGetProperty(name, out var p) || p.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return 0;
        // The kind is checked before TryGetInt32 because TryGetInt32 throws on a non-number
        // element. A fractional number such as 4.5 fails TryGetInt32, falls through, fails the
        // string test too, and gives 0.
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n))
            return n;
        // Quoted numbers are accepted, so "42" gives 42. Text like "abc", booleans, objects and
        // arrays all give 0.
        return p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out var m) ? m : 0;
    }

    /// <summary>
    /// The request dictionaries already use snake_case keys, and a property naming policy does not
    /// rename dictionary keys. The policy therefore only reshapes properties of nested object
    /// values, such as objects placed inside a bill payload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSnakeWrite = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Callers rely on the null result to apply their own defaults with ??, which is how every
    /// parser in this class fills missing fields.
    /// </summary>
    private static string? JsonOptionalString(JsonElement root, string name)
    {
        // Absent and JSON null are treated alike, so a server that omits a field and one that
        // sends null give the same result.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        // A string gives its unescaped value. Any other kind gives its ToString text, so the
        // number 12 comes back as "12" and an object comes back as its raw JSON.
        return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
    }

    /// <summary>
    /// Turns a raw reply into one short line for the error messages built after a failed JSON
    /// parse. Null, empty and whitespace-only bodies get a fixed placeholder instead.
    /// </summary>
    private static string SummarizeBody(string? text, int maxLen = 300)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "(empty response body)";
        // Line breaks all become spaces. CRLF is replaced first so that it yields one space rather
        // than two.
        var t = text.Trim().Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        // With the default maxLen, a 500-character body keeps its first 300 characters plus an
        // ellipsis, while a body of exactly 300 characters is returned whole.
        return t.Length <= maxLen ? t : t[..maxLen] + "…";
    }

    /// <summary>Central portal URL for a shared bill (PHP serves full-page view + JSON).</summary>
    public static string BuildBillViewUrl(string apiBaseUrl, string token)
    {
        // Trimming spaces and then trailing slashes gives exactly one slash before the path,
        // whether the configured base ends in a slash or not. Every request method repeats this
        // step.
        var b = apiBaseUrl.Trim().TrimEnd('/');
        // The token is percent-escaped, so 'a b/c' becomes 'a%20b%2Fc' and cannot break the query
        // string. A null token makes EscapeDataString throw, so callers must check the token
        // RegisterBillAsync returns before passing it here.
        return b + "/bills/view.php?token=" + Uri.EscapeDataString(token);
    }

    /// <summary>
    /// Flattens PortalLoginDetailedAsync into a tuple and passes no device. The device name sent is
    /// therefore the computer's name, and no role, LAN or port fields are added. The error code,
    /// DbEngine and Database parts of the detailed result are not carried into the tuple.
    /// </summary>
    public static async Task<(bool Ok, string? Error, string? SessionToken, string? ExpiresAtUtc,
        string? SubscriptionValidTo, string? Role, string? ShopName, string? ShopAddress, string? ShopPhone)>
        PortalLoginAsync(string apiBaseUrl, string licenseKey, string username, string password,
            CancellationToken ct = default)
    {
        var x = await PortalLoginDetailedAsync(apiBaseUrl, licenseKey, username, password, null, ct).ConfigureAwait(false);
        return (x.Ok, x.Error, x.SessionToken, x.ExpiresAtUtc, x.SubscriptionValidTo, x.Role, x.ShopName, x.ShopAddress, x.ShopPhone);
    }

    /// <summary>Staff login plus full session info (incl. installation-to-installation switching).</summary>
    public static async Task<PortalLoginResult> PortalLoginDetailedAsync(string apiBaseUrl, string licenseKey,
        string username, string password, PortalLoginDevice? device = null, CancellationToken ct = default)
    {
        // Base URL plus the login endpoint. The base is trimmed the same way as in
        // BuildBillViewUrl.
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/auth/login.php";
        // The licence key and username are trimmed but the password is not, so spaces at either
        // end of a password stay part of it. supports_multi_system is always true here.
        // device_name falls back to Environment.MachineName when no device, or a blank SystemName,
        // is given.
        var body = new Dictionary<string, object?>
        {
            ["license_key"] = licenseKey.Trim(),
            ["username"] = username.Trim(),
            ["password"] = password,
            ["machine_id"] = MachineIdProvider.GetMachineId(),
            ["supports_multi_system"] = true,
            ["device_name"] = string.IsNullOrWhiteSpace(device?.SystemName) ? Environment.MachineName : device!.SystemName,
        };
        // Each optional device field is added only when it has content. The server then sees an
        // absent key, never an empty string, an empty list or a zero port.
        if (device != null)
        {
            if (!string.IsNullOrWhiteSpace(device.SystemRole))
                body["system_role"] = device.SystemRole;
            if (!string.IsNullOrWhiteSpace(device.LanHost))
                body["lan_host"] = device.LanHost;
            if (device.LanIps != null && device.LanIps.Count > 0)
                body["lan_ips"] = device.LanIps;
            if (device.ServerDbPort > 0)
                body["server_db_port"] = device.ServerDbPort;
        }

        // The request is disposed when the method returns, after the reply has been read.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json"),
        };

        // resp is assigned only inside the try, and the catch returns, so every later use sees a
        // completed response.
        HttpResponseMessage resp;
        try
        {
            // The catch below takes any exception, including timeouts and cancellation of ct.
            // These are reported as a failed result instead of being thrown.
            resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return PortalLoginResult.Fail("Cannot reach portal API: " + ex.Message);
        }

        // The body is read whatever the HTTP status, so a JSON error reply sent with a 4xx or 5xx
        // status still reaches the ok check below. This read sits outside both try blocks, so an
        // exception raised while reading goes to the caller.
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            // An unparseable body, a root that is not an object (TryGetProperty throws), or an ok
            // value that is not a boolean (GetBoolean throws) all end in the catch below.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A missing ok counts as failure. The server's error text and error_code are passed
            // through, with a generic message when error is absent.
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                return PortalLoginResult.Fail(
                    JsonOptionalString(root, "error") ?? "Login failed.",
                    JsonOptionalString(root, "error_code"));
            }

            // Any field the server omits stays null even though Ok is true, so callers must check
            // SessionToken and the other fields themselves.
            var r = new PortalLoginResult
            {
                Ok = true,
                SessionToken = JsonOptionalString(root, "session_token"),
                ExpiresAtUtc = JsonOptionalString(root, "expires_at"),
                SubscriptionValidTo = JsonOptionalString(root, "subscription_valid_to"),
                Role = JsonOptionalString(root, "role"),
                ShopName = JsonOptionalString(root, "shop_name"),
                ShopAddress = JsonOptionalString(root, "shop_address"),
                ShopPhone = JsonOptionalString(root, "shop_phone"),
                DbEngine = (JsonOptionalString(root, "db_engine") ?? "mariadb").Trim().ToLowerInvariant(),
            };
            // database is parsed only when it is a JSON object. Any other kind, or no field at
            // all, leaves Database unset.
            if (root.TryGetProperty("database", out var dbEl) && dbEl.ValueKind == JsonValueKind.Object)
                r.Database = SharedDatabaseInfo.FromJson(dbEl);
            return r;
        }
        catch (Exception ex)
        {
            // Keeps the status code and a one-line, 300-character body summary for diagnosing
            // replies that are not JSON.
            var msg = $"HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}";
            // A body whose first non-space character is '<' is taken to be an HTML page. This adds
            // a hint about the base URL and the server, because such pages are not API replies.
            if (text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                msg += "\r\nThe server returned HTML (check API base URL and that PHP is running).";
            // Only the exception's type name, such as JsonException, is appended, not its message.
            return PortalLoginResult.Fail($"Could not read portal response. {msg}\r\n({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Sends the licence key and secret, the current and new passwords, and the stored session
    /// token together in one JSON body. Unlike the licence key, secret and username, which are
    /// trimmed, both passwords are sent exactly as typed.
    /// </summary>
    public static async Task<(bool Ok, string? Error)> PortalChangePasswordAsync(string apiBaseUrl,
        string licenseKey, string apiSecret, string username, string currentPassword, string newPassword,
        CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/auth/change_password.php";
        // The session token comes from PortalSessionStore at call time, not from a parameter, so
        // this call depends on a login having stored one.
        var body = new Dictionary<string, string?>
        {
            ["license_key"] = licenseKey.Trim(),
            ["api_secret"] = apiSecret.Trim(),
            ["username"] = username.Trim(),
            ["current_password"] = currentPassword,
            ["new_password"] = newPassword,
            ["machine_id"] = MachineIdProvider.GetMachineId(),
            ["session_token"] = PortalSessionStore.GetSessionToken(),
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach portal API: " + ex.Message);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Failure shows the server's error or a fixed message.
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var err = JsonOptionalString(root, "error") ?? "Change password failed.";
                return (false, err);
            }
            // Success carries no data beyond the flag.
            return (true, null);
        }
        catch (Exception ex)
        {
            var msg = $"HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}";
            if (text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                msg += "\r\nThe server returned HTML (check API base URL and that PHP is running).";
            return (false, $"Could not read portal response. {msg}\r\n({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Identifies the installation by this computer's machine id alone, sending no licence or
    /// secret. On success it returns the licence key, secret and shop details the server holds for
    /// that id.
    /// </summary>
    public static async Task<(bool Ok, string? Error, string? LicenseKey, string? ApiSecret,
        string? ShopName, string? ShopAddress, string? ShopPhone)>
        RecoverPortalSettingsByMachineAsync(string apiBaseUrl, CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/auth/recover_installation.php";
        var body = new Dictionary<string, string?>
        {
            ["machine_id"] = MachineIdProvider.GetMachineId(),
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every failure tuple nulls all data fields, so callers need only check Ok before
            // reading them.
            return (false, "Cannot reach portal API: " + ex.Message, null, null, null, null, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var err = JsonOptionalString(root, "error") ?? "Recovery failed.";
                return (false, err, null, null, null, null, null);
            }
            // Each field the server leaves out comes back null even with Ok true, so a caller must
            // null-check the key and secret before using them.
            return (true, null,
                JsonOptionalString(root, "license_key"),
                JsonOptionalString(root, "api_secret"),
                JsonOptionalString(root, "shop_name"),
                JsonOptionalString(root, "shop_address"),
                JsonOptionalString(root, "shop_phone"));
        }
        catch (Exception ex)
        {
            var msg = $"HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}";
            if (text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                msg += "\r\nThe server returned HTML (check API base URL and that PHP is running).";
            return (false, $"Could not read portal response. {msg}\r\n({ex.GetType().Name})",
                null, null, null, null, null);
        }
    }

    /// <summary>
    /// Checks a stored session token against this machine id and returns the user, role, shop
    /// details and subscription end date the server reports.
    /// </summary>
    public static async Task<(bool Ok, string? Error, string? Subscription, string? Username, string? Role,
        string? ShopName, string? ShopAddress, string? ShopPhone)>
        PortalVerifyAsync(string apiBaseUrl, string sessionToken, CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/auth/verify.php";
        var body = new Dictionary<string, string?>
        {
            ["session_token"] = sessionToken.Trim(),
            ["machine_id"] = MachineIdProvider.GetMachineId(),
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach portal API: " + ex.Message, null, null, null, null, null, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var err = JsonOptionalString(root, "error") ?? "Verify failed.";
                return (false, err, null, null, null, null, null, null);
            }
            // Each value is read as optional text. A missing subscription date or role is null,
            // not an error.
            var sub = JsonOptionalString(root, "subscription_valid_to");
            var user = JsonOptionalString(root, "username");
            var role = JsonOptionalString(root, "role");
            var name = JsonOptionalString(root, "shop_name");
            var addr = JsonOptionalString(root, "shop_address");
            var phone = JsonOptionalString(root, "shop_phone");
            return (true, null, sub, user, role, name, addr, phone);
        }
        catch (Exception ex)
        {
            // Unlike login, this message gets no HTML hint, only the status code and the body
            // summary.
            return (false,
                $"Could not read portal response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})",
                null, null, null, null, null, null);
        }
    }

    /// <summary>Admin only — uses license_key + api_secret + session token.</summary>
    public static async Task<(bool Ok, string? Error, string? Message, string? RoleName, bool Approved)>
        PortalRegisterAsync(string apiBaseUrl, string licenseKey, string apiSecret,
            string username, string password, string role, CancellationToken ct = default)
    {
        // Sends only the new user's name, password and role in the body, while the licence key and
        // secret travel in headers.
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/auth/register.php";
        var body = new Dictionary<string, string?>
        {
            ["username"] = username.Trim(),
            ["password"] = password,
            ["role"] = role.Trim(),
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json"),
        };
        // The key is trimmed but the secret is sent exactly as given. The same header pair is used
        // by the bill, backup, sync report and name-check calls.
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);

        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach portal API: " + ex.Message, null, null, false);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var err = JsonOptionalString(root, "error") ?? "Registration failed.";
                return (false, err, null, null, false);
            }
            var msg = JsonOptionalString(root, "message");
            var roleName = JsonOptionalString(root, "role_name");
            // approved starts true and only a literal JSON false clears it. A missing is_approved,
            // 0 or "0" all leave the new user approved.
            var approved = true;
            if (root.TryGetProperty("is_approved", out var a) && a.ValueKind == JsonValueKind.False)
                approved = false;
            return (true, null, msg, roleName, approved);
        }
        catch (Exception ex)
        {
            var msg = $"HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}";
            if (text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                msg += "\r\nThe server returned HTML (check API base URL and that PHP is running).";
            return (false, $"Could not read portal response. {msg}\r\n({ex.GetType().Name})",
                null, null, false);
        }
    }

    /// <summary>
    /// Registers a bill with its invoice number, shop name and payload, and returns the token used
    /// for the share link.
    /// </summary>
    public static async Task<(bool Ok, string? Error, string? Token)> RegisterBillAsync(string apiBaseUrl,
        string licenseKey, string apiSecret, string invoiceNumber, string shopName,
        IReadOnlyDictionary<string, object?> payload, CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/bills/register.php";
        // payload is written as a nested JSON object under "payload". Its own keys are sent as
        // given, while object values inside it have their properties renamed to snake_case by the
        // options.
        var body = new Dictionary<string, object?>
        {
            ["invoice_number"] = invoiceNumber,
            ["shop_name"] = shopName,
            ["payload"] = payload,
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        // Unlike PortalRegisterAsync, bill, backup and name-check calls also send the machine id
        // as a header.
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", MachineIdProvider.GetMachineId());

        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach bill API: " + ex.Message, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var err = JsonOptionalString(root, "error") ?? "Register bill failed.";
                return (false, err, null);
            }
            // token may be null even when Ok is true. Check it before calling BuildBillViewUrl.
            return (true, null, JsonOptionalString(root, "token"));
        }
        catch (Exception ex)
        {
            return (false, $"Could not read bill API response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", null);
        }
    }

    /// <summary>Auto-remote backup schedule stored on DorreVia server for this licence.</summary>
    public sealed class PosBackupScheduleDto
    {
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Each default here equals the fallback GetBackupScheduleAsync uses when the server omits
        /// that field, so a new DTO and a parsed empty schedule agree.
        /// </summary>
        public string Destination { get; set; } = "local";
        public string Frequency { get; set; } = "daily";
        public string RunAtTime { get; set; } = "02:00:00";
        /// <summary>
        /// Null when the server sends no weekday or a JSON null.
        /// </summary>
        public int? RunWeekday { get; set; }
        public string TimezoneName { get; set; } = "Asia/Kolkata";
        public int RetentionDays { get; set; } = 30;
    }

    /// <summary>
    /// Reads the schedule, installation id and shop label the server holds for the licence in the
    /// headers.
    /// </summary>
    public static async Task<(bool Ok, string? Error, PosBackupScheduleDto? Schedule, int InstallationId, string? ShopLabel)>
        GetBackupScheduleAsync(string apiBaseUrl, string licenseKey, string apiSecret, CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/backup/get_schedule.php";
        // The body is an empty JSON object, because the identity comes entirely from the three
        // headers.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", MachineIdProvider.GetMachineId());

        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach backup API: " + ex.Message, null, 0, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var err = JsonOptionalString(root, "error") ?? "Could not load backup schedule.";
                return (false, err, null, 0, null);
            }

            // installation_id must be a JSON number or absent (absent gives 0). TryGetInt32 throws
            // on a quoted value, which lands in the catch and fails the whole call. JsonInt is the
            // helper that also accepts quoted ids.
            var installId = root.TryGetProperty("installation_id", out var iid) && iid.TryGetInt32(out var n) ? n : 0;
            var shopLabel = JsonOptionalString(root, "shop_label");

            // schedule stays null while Ok is still true when the server sends none, so null here
            // means no schedule stored rather than an error.
            PosBackupScheduleDto? schedule = null;
            if (root.TryGetProperty("schedule", out var sch) && sch.ValueKind == JsonValueKind.Object)
            {
                // Fields fall back one at a time, so a partial schedule object still fills every
                // property. is_enabled goes through ReadJsonBool, so true, 1, "1" and "TRUE" all
                // count as enabled.
                schedule = new PosBackupScheduleDto
                {
                    IsEnabled = ReadJsonBool(sch, "is_enabled"),
                    Destination = JsonOptionalString(sch, "destination") ?? "local",
                    Frequency = JsonOptionalString(sch, "frequency") ?? "daily",
                    RunAtTime = JsonOptionalString(sch, "run_at_time") ?? "02:00:00",
                    RunWeekday = sch.TryGetProperty("run_weekday", out var rw) && rw.ValueKind != JsonValueKind.Null
                        ? rw.GetInt32()
                        : null,
                    TimezoneName = JsonOptionalString(sch, "timezone_name") ?? "Asia/Kolkata",
                    RetentionDays = sch.TryGetProperty("retention_days", out var rd) && rd.TryGetInt32(out var rdv) ? rdv : 30,
                };
            }
            return (true, null, schedule, installId, shopLabel);
        }
        catch (Exception ex)
        {
            return (false, $"Could not read backup schedule response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", null, 0, null);
        }
    }

    /// <summary>
    /// A missing field gives false, as do null, arrays and objects through the default arm. Parsing
    /// here differs from Boolish only in how strings are compared.
    /// </summary>
    private static bool ReadJsonBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el)) return false;
        // Worked cases: a number is true when non-zero (2 is true, 0 false). A string is true only
        // for "1" or "true" in any letter case, so "yes" and "2" are false.
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => el.GetString() is { } s && (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)),
            _ => false,
        };
    }

    /// <summary>
    /// Uploads a local backup file as multipart field backup_file under its own file name. With
    /// manual set, an extra header marks the upload as a manual one.
    /// </summary>
    public static async Task<(bool Ok, string? Error, string? SavedPath)> UploadBackupAsync(string apiBaseUrl,
        string licenseKey, string apiSecret, string localFilePath, bool manual = false,
        IProgress<BackupProgressInfo>? progress = null, CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/backup/upload.php";

        // The helper retries briefly while another process still holds the file. It is called
        // outside any try, so a file that cannot be opened throws to the caller instead of
        // returning a tuple. The stream stays open until the send finishes, because using
        // declarations dispose in reverse order when the method exits.
        using var fs = await OpenBackupFileForUploadAsync(localFilePath, ct).ConfigureAwait(false);
        using var streamContent = new StreamContent(fs);
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

        using var content = new MultipartFormDataContent();
        // The multipart content takes the stream content, and the file name is sent without its
        // directory part.
        content.Add(streamContent, "backup_file", Path.GetFileName(localFilePath));

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", MachineIdProvider.GetMachineId());
        if (manual)
            req.Headers.TryAddWithoutValidation("X-Dorrevia-Backup-Manual", "1");
        req.Content = content;

        // A dedicated client with a 10-minute timeout replaces the 30-second shared one so large
        // files can finish. It is created and disposed on every call.
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        HttpResponseMessage resp;
        try
        {
            // This method reports a single progress step, 80 percent, just before sending, and
            // nothing after it, whether the upload succeeds or fails.
            progress?.Report(new BackupProgressInfo
                { Stage = "Uploading to DorreVia server…", Percent = 80 });
            // ResponseHeadersRead returns once the headers arrive. The body is then read in full
            // as text below, so the reply is expected to be small JSON.
            resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach backup API: " + ex.Message, null);
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var err = JsonOptionalString(root, "error") ?? "Backup upload failed.";
                return (false, err, null);
            }
            return (true, null, JsonOptionalString(root, "saved_path"));
        }
        catch (Exception ex)
        {
            return (false, $"Could not read backup API response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", null);
        }
    }

    /// <summary>Retries while another process briefly locks the file.</summary>
    private static async Task<FileStream> OpenBackupFileForUploadAsync(string path, CancellationToken ct)
    {
        // Up to 12 attempts with waits of 50, 100 … 600 ms, about 3.9 seconds in total. The last
        // failed attempt still waits before the loop ends and the error is thrown.
        IOException? last = null;
        for (var attempt = 0; attempt < 12; attempt++)
        {
            // Cancellation is checked before each attempt, and the delay below also observes ct,
            // so a cancel stops the retries within one wait.
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileShare.ReadWrite lets the open succeed while another handle still has the
                // file open for writing. Any IOException is retried, including a missing file or
                // directory. Exceptions outside IOException, such as UnauthorizedAccessException,
                // escape at once without retrying.
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (IOException ex)
            {
                last = ex;
                await Task.Delay(50 * (attempt + 1), ct).ConfigureAwait(false);
            }
        }

        // Rethrows the last IOException seen. UploadBackupAsync and UploadSyncReportAsync call
        // this outside their try blocks, so the exception reaches their callers.
        throw last ?? new IOException("Backup file is in use by another process.");
    }

    /// <summary>
    /// Follows the same steps as UploadBackupAsync but sends a spreadsheet under field report_file.
    /// It uses a 5-minute client and has no progress reports or manual flag.
    /// </summary>
    public static async Task<(bool Ok, string? Error, string? SavedPath)> UploadSyncReportAsync(string apiBaseUrl,
        string licenseKey, string apiSecret, string localFilePath, CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/sync/upload_sync_report.php";
        // An open failure after the retries is thrown to the caller, as in the backup upload.
        using var fs = await OpenBackupFileForUploadAsync(localFilePath, ct).ConfigureAwait(false);
        using var streamContent = new StreamContent(fs);
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        using var content = new MultipartFormDataContent();
        content.Add(streamContent, "report_file", Path.GetFileName(localFilePath));
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", MachineIdProvider.GetMachineId());
        req.Content = content;
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        HttpResponseMessage resp;
        // A send failure becomes an error tuple, and a reply that is not JSON becomes an error
        // tuple with the status and body summary.
        try { resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (Exception ex) { return (false, "Cannot reach sync report API: " + ex.Message, null); }
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var err = JsonOptionalString(root, "error") ?? "Sync report upload failed.";
                return (false, err, null);
            }
            return (true, null, JsonOptionalString(root, "saved_path"));
        }
        catch (Exception ex) { return (false, $"Could not read sync report API response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", null); }
    }

    /// <summary>One backup file stored on the server.</summary>
    public sealed class ServerBackupFileDto
    {
        /// <summary>
        /// All string fields default to empty and ListBackupsAsync fills missing values with "" or
        /// 0, so no property of a listed file is ever null.
        /// </summary>
        public string FileName { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public string BackupDate { get; set; } = "";
        public long SizeBytes { get; set; }
        public string ShopFolder { get; set; } = "";
    }

    /// <summary>
    /// Every return path, failures included, hands back non-null lists. Callers can enumerate Files
    /// and SearchedDirs without null checks and use Ok to tell an empty result from an error.
    /// </summary>
    public static async Task<(bool Ok, string? Error, List<ServerBackupFileDto> Files, string? ShopSlug, string? BackupFolderName, List<string> SearchedDirs)>
        ListBackupsAsync(string apiBaseUrl, string licenseKey, string apiSecret, CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/backup/list.php";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", MachineIdProvider.GetMachineId());

        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach backup API: " + ex.Message, new List<ServerBackupFileDto>(), null, null,
                new List<string>());
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var err = JsonOptionalString(root, "error") ?? "Could not list backups.";
                return (false, err, new List<ServerBackupFileDto>(), null, null, new List<string>());
            }

            var files = new List<ServerBackupFileDto>();
            // A missing or non-array files field yields an empty list with Ok true.
            if (root.TryGetProperty("files", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    // size_bytes is read as a 64-bit value, so sizes beyond the int range are
                    // kept. A missing size gives 0.
                    files.Add(new ServerBackupFileDto
                    {
                        FileName = JsonOptionalString(el, "file_name") ?? "",
                        RelativePath = JsonOptionalString(el, "relative_path") ?? "",
                        BackupDate = JsonOptionalString(el, "backup_date") ?? "",
                        SizeBytes = el.TryGetProperty("size_bytes", out var sz) && sz.TryGetInt64(out var s) ? s : 0,
                        ShopFolder = JsonOptionalString(el, "shop_folder") ?? "",
                    });
                }
            }

            var slug = JsonOptionalString(root, "shop_slug");
            var folderName = JsonOptionalString(root, "backup_folder_name");
            var searched = new List<string>();
            // Only string entries of searched_dirs are kept. Numbers, objects and nulls are
            // skipped without error.
            if (root.TryGetProperty("searched_dirs", out var sd) && sd.ValueKind == JsonValueKind.Array)
            {
                foreach (var d in sd.EnumerateArray())
                {
                    if (d.ValueKind == JsonValueKind.String)
                        searched.Add(d.GetString() ?? "");
                }
            }
            return (true, null, files, slug, folderName, searched);
        }
        catch (Exception ex)
        {
            return (false, $"Could not read backup list response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}\r\n({ex.GetType().Name})", new List<ServerBackupFileDto>(), null, null, new List<string>());
        }
    }

    /// <summary>
    /// Asks the server whether a PC name is still free in the licence shared pool.
    /// Returns null Available on a network/parse problem — callers must not block on that.
    /// </summary>
    public static async Task<(bool? Available, string? Error)> CheckSystemNameAsync(string apiBaseUrl,
        string licenseKey, string apiSecret, string systemName, CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/devices/check_name.php";
        // Serialised with default options. The single key is already written in the form the
        // server expects.
        var body = new Dictionary<string, string?> { ["device_name"] = systemName };
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", MachineIdProvider.GetMachineId());
        // The send, the read and the parse share one try, so every failure, including
        // cancellation, maps to a null Available with a message.
        try
        {
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // An ok of false also gives null Available, not false, so a refused check is handled
            // the same way as a network problem.
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return (null, JsonOptionalString(root, "error") ?? "Could not check the PC name.");
            // Only a JSON true counts as free. A missing field, 1 or "true" all read as taken.
            var available = root.TryGetProperty("available", out var a) && a.ValueKind == JsonValueKind.True;
            // When the name is taken, Error carries the server's reason if it sent one. When the
            // name is free, Error is null.
            return (available, available ? null : JsonOptionalString(root, "error"));
        }
        catch (Exception ex)
        {
            return (null, "Cannot reach the DorreVia server: " + ex.Message);
        }
    }

    /// <summary>Register a brand-new shop + licence key. No secret needed — this is a self-serve signup.</summary>
    public sealed record BusinessRegistration(string ShopName, string OwnerName, string Phone,
        string? Email, string? Address, string Username, string Password);

    /// <summary>
    /// ValidTo is null when the server omits subscription_valid_to. TrialDays, MaxSystems and
    /// MaxUsers are 0 when their fields are missing.
    /// </summary>
    public sealed record BusinessRegistrationResult(string LicenseKey, string ApiSecret, string Username,
        string? ValidTo, int TrialDays, int MaxSystems, int MaxUsers);

    /// <summary>Reads an optional int field; 0 when missing or not an int.</summary>
    internal static int OptionalInt(JsonElement r, string name)
        => r.TryGetProperty(name, out var p) && p.TryGetInt32(out var v) ? v : 0;

    /// <summary>
    /// Creates a new shop and licence from the signup form, sending no licence or secret. On
    /// success it returns the new key and secret.
    /// </summary>
    public static async Task<(BusinessRegistrationResult? Result, string? Error)> RegisterBusinessAsync(
        string apiBaseUrl, BusinessRegistration reg, CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/auth/register_business.php";
        // Default serializer options write null Email or Address values as JSON null rather than
        // dropping them. The password is sent as typed.
        var body = new Dictionary<string, string?>
        {
            ["machine_id"] = MachineIdProvider.GetMachineId(),
            ["shop_name"] = reg.ShopName,
            ["owner_name"] = reg.OwnerName,
            ["phone"] = reg.Phone,
            ["email"] = reg.Email,
            ["address"] = reg.Address,
            ["username"] = reg.Username,
            ["password"] = reg.Password,
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage resp;
        string text;
        // The send and the body read share one try, so a failure in either is reported as the
        // server being unreachable.
        try
        {
            resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (null, "Cannot reach the DorreVia server: " + ex.Message);
        }
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                return (null, JsonOptionalString(root, "error") ?? "Registration failed.");
            }
            var licenseKey = JsonOptionalString(root, "license_key");
            var apiSecret = JsonOptionalString(root, "api_secret");
            // A success reply without a non-blank key and secret is treated as a failure, because
            // the result record cannot be built without both.
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(apiSecret))
            {
                return (null, "The server did not return the license details.");
            }
            // username falls back to the name the shop typed when the server does not echo it
            // back.
            return (
                new BusinessRegistrationResult(
                    licenseKey,
                    apiSecret,
                    JsonOptionalString(root, "username") ?? reg.Username,
                    JsonOptionalString(root, "subscription_valid_to"),
                    OptionalInt(root, "trial_days"),
                    OptionalInt(root, "max_systems"),
                    OptionalInt(root, "max_users")),
                null);
        }
        catch (Exception ex)
        {
            // Server errors produce a PHP/HTTP error page, not JSON — give the shop a friendly message.
            if ((int)resp.StatusCode >= 500)
            {
                // The status code is still included. Only failures with status 500 or above get
                // this message; lower statuses fall through to the message with the body summary.
                return (null,
                    "The DorreVia server had a problem (HTTP " + (int)resp.StatusCode +
                    "). Please try again in a few minutes. " +
                    "If it keeps happening, contact DorreVia at " + "+91 90000 00000" + ".");
            }
            // Covers non-JSON replies with statuses below 500, such as a wrong URL returning an
            // HTML page.
            return (null, $"Could not read the server response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)} ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Downloads one server backup, named by its relative path and optional shop folder, straight
    /// to localDestPath while reporting progress.
    /// </summary>
    public static async Task<(bool Ok, string? Error)> DownloadBackupAsync(string apiBaseUrl, string licenseKey,
        string apiSecret, string relativePath, string? shopFolder, string localDestPath,
        IProgress<BackupProgressInfo>? progress = null, CancellationToken ct = default)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + "/backup/download.php";
        var body = new Dictionary<string, object?>
        {
            ["relative_path"] = relativePath,
        };
        // shop_folder is added trimmed, and only when it has content, so a blank folder leaves the
        // key out.
        if (!string.IsNullOrWhiteSpace(shopFolder))
            body["shop_folder"] = shopFolder.Trim();
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", licenseKey.Trim());
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", apiSecret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", MachineIdProvider.GetMachineId());

        // A 15-minute client is used because the whole backup file arrives as the reply body.
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        HttpResponseMessage resp;
        try
        {
            progress?.Report(new BackupProgressInfo
                { Stage = "Downloading backup from DorreVia…", Percent = 20 });
            // ResponseHeadersRead lets the copy below start before the full file has arrived, so
            // large files are never held in memory.
            resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "Cannot reach backup API: " + ex.Message);
        }

        // Success is judged by HTTP status alone, since a good reply is the file itself and has no
        // ok field. A failing reply's body is read as text for the message.
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (false, $"Download failed. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}");
        }

        var dir = Path.GetDirectoryName(localDestPath);
        // Creates any missing folders. A bare file name has no directory part and skips this step.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create overwrites an existing file of the same name. FileShare.None keeps other
        // handles out until the write ends.
        using var fs = new FileStream(localDestPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        // Without a Content-Length header, total stays 0 and no per-chunk progress is sent; only
        // the 20 and 100 percent reports appear.
        var total = resp.Content.Headers.ContentLength ?? 0;
        var read = 0L;
        int n;
        while ((n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            read += n;
            if (total > 0)
            {
                // Maps the bytes read onto 20 to 90 percent. With total 1,000 and 500 read, 20 +
                // 500*70/1000 = 55. Multiplying before dividing keeps small fractions, and
                // Math.Min keeps the report at or below 95.
                var pct = 20 + (int)(read * 70 / total);
                progress?.Report(new BackupProgressInfo
                    { Stage = "Downloading backup from DorreVia…", Percent = Math.Min(95, pct) });
            }
        }

        // Reached only when the copy loop ends normally. Read or write errors during the copy are
        // not caught here and go to the caller.
        progress?.Report(new BackupProgressInfo { Stage = "Download complete", Percent = 100 });
        return (true, null);
    }

    /// <summary>Multi-login / Super Admin POST JSON (session_token required).</summary>
    public static Task<(bool Ok, string? Error, JsonElement Root)> PostPortalAsync(string apiBaseUrl,
        string relativePath, Dictionary<string, object?> body, CancellationToken ct)
        => PostSuperAdminAsync(apiBaseUrl, relativePath, body, ct);

    /// <summary>
    /// relativePath is appended directly to the trimmed base, so it must start with a slash. Every
    /// admin, role, user and permission call in this class passes one such path.
    /// </summary>
    private static async Task<(bool Ok, string? Error, JsonElement Root)> PostSuperAdminAsync(string apiBaseUrl,
        string relativePath, Dictionary<string, object?> body, CancellationToken ct)
    {
        var url = apiBaseUrl.Trim().TrimEnd('/') + relativePath;
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSnakeWrite), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage resp;
        // A send failure returns default(JsonElement) as the root, whose kind is Undefined.
        try { resp = await Http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex) { return (false, "Cannot reach portal API: " + ex.Message, default); }
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Clone detaches the element from the JsonDocument, which is disposed when this block
            // exits. Without the clone, callers reading Root after the return would fail.
            var root = doc.RootElement.Clone();
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return (false, JsonOptionalString(root, "error") ?? "Request failed.", root);
            return (true, null, root);
        }
        catch
        {
            // Unlike the other methods, this message leaves out the exception's type name. The
            // root is default, so later field reads are skipped.
            return (false, $"Could not read response. HTTP {(int)resp.StatusCode}. {SummarizeBody(text)}", default);
        }
    }

    /// <summary>
    /// Posts only the session token with no action, which returns the caller's own role and screen
    /// permissions. CheckScreenAccessAsync uses the same endpoint with action check.
    /// </summary>
    public static async Task<(bool Ok, string? Error, List<ScreenPermission>? Permissions, string? Role)>
        FetchPermissionsAsync(string apiBaseUrl, string sessionToken, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?> { ["session_token"] = sessionToken };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/permissions.php", body, ct)
            .ConfigureAwait(false);
        if (!ok)
            return (false, FormatSuperAdminError(err, root), null, null);
        var role = JsonOptionalString(root, "role");
        var perms = new List<ScreenPermission>();
        // A missing permissions array gives an empty list with Ok true.
        if (root.TryGetProperty("permissions", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
                perms.Add(ParseScreenPermission(el));
        }
        return (true, null, perms, role);
    }

    public static async Task<(bool Ok, string? Error, bool Allowed)> CheckScreenAccessAsync(string apiBaseUrl,
        string sessionToken, string screenKey, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "check",
            ["screen_key"] = screenKey,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/permissions.php", body, ct)
            .ConfigureAwait(false);
        if (!ok)
            return (false, FormatSuperAdminError(err, root), false);
        // allowed is true for JSON true or any non-zero number, such as 1 or 2. A string "1" or a
        // missing field reads as denied.
        var allowed = root.TryGetProperty("allowed", out var a) &&
                      (a.ValueKind == JsonValueKind.True || (a.ValueKind == JsonValueKind.Number && a.GetInt32() != 0));
        return (true, null, allowed);
    }

    public static async Task<(bool Ok, string? Error, List<OnlineInstallation> Items)> AdminListInstallationsAsync(
        string apiBaseUrl, string sessionToken, CancellationToken ct = default)
    {
        // On failure the Items list is empty, never null.
        var body = new Dictionary<string, object?> { ["session_token"] = sessionToken, ["action"] = "list" };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_installations.php", body, ct)
            .ConfigureAwait(false);
        if (!ok)
            return (false, FormatSuperAdminError(err, root), []);
        var list = new List<OnlineInstallation>();
        if (root.TryGetProperty("installations", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
                list.Add(ParseInstallation(el));
        }
        return (true, null, list);
    }

    public static async Task<(bool Ok, string? Error)> AdminUpdateInstallationAsync(string apiBaseUrl,
        string sessionToken, OnlineInstallation inst, CancellationToken ct = default)
    {
        // Sends every editable field of the installation, with the two flags as 1 or 0.
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "update",
            ["id"] = inst.Id,
            ["shop_label"] = inst.ShopLabel,
            ["shop_address"] = inst.ShopAddress,
            ["shop_phone"] = inst.ShopPhone,
            ["owner_name"] = inst.OwnerName,
            ["contact_email"] = inst.ContactEmail,
            ["subscription_valid_to"] = inst.SubscriptionValidTo,
            ["is_active"] = inst.IsActive ? 1 : 0,
            ["is_trial"] = inst.IsTrial ? 1 : 0,
            ["max_systems"] = inst.MaxSystems,
            ["max_users"] = inst.MaxUsers,
            ["db_engine"] = inst.DbEngine,
        };
        // db_port is added only when DbPort has a value, so a null port leaves the key out instead
        // of sending null.
        if (inst.DbPort is { } port) body["db_port"] = port;
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_installations.php", body, ct)
            .ConfigureAwait(false);
        // FormatSuperAdminError is applied on success too. With a null err it returns null unless
        // the reply carries an error_detail.
        return (ok, FormatSuperAdminError(err, root));
    }

    public static async Task<(bool Ok, string? Error, int NewId, string? LicenseKey, string? ApiSecret)>
        AdminCreateInstallationAsync(string apiBaseUrl, string sessionToken, OnlineInstallation inst,
            CancellationToken ct = default)
    {
        // Carries the same fields as an update but no id, because the server assigns one.
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "create",
            ["shop_label"] = inst.ShopLabel,
            ["shop_address"] = inst.ShopAddress,
            ["shop_phone"] = inst.ShopPhone,
            ["owner_name"] = inst.OwnerName,
            ["contact_email"] = inst.ContactEmail,
            ["subscription_valid_to"] = inst.SubscriptionValidTo,
            ["is_active"] = inst.IsActive ? 1 : 0,
            ["is_trial"] = inst.IsTrial ? 1 : 0,
            ["max_systems"] = inst.MaxSystems,
            ["max_users"] = inst.MaxUsers,
            ["db_engine"] = inst.DbEngine,
        };
        // license_key is sent only when it is non-blank, so a blank key leaves the field out of
        // the request.
        if (!string.IsNullOrWhiteSpace(inst.LicenseKey))
            body["license_key"] = inst.LicenseKey;
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_installations.php", body, ct)
            .ConfigureAwait(false);
        if (!ok)
            return (false, FormatSuperAdminError(err, root), 0, null, null);
        // id falls back to 0 when missing, so a 0 after Ok true means the reply had no integer id.
        var id = root.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var n) ? n : 0;
        return (true, null, id, JsonOptionalString(root, "license_key"), JsonOptionalString(root, "api_secret"));
    }

    public static async Task<(bool Ok, string? Error)> AdminDeleteInstallationAsync(string apiBaseUrl,
        string sessionToken, int id, bool hardDelete, CancellationToken ct = default)
    {
        // hardDelete is sent as 1 or 0 in the hard field, and the id selects the installation.
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "delete",
            ["id"] = id,
            ["hard"] = hardDelete ? 1 : 0,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_installations.php", body, ct)
            .ConfigureAwait(false);
        return (ok, FormatSuperAdminError(err, root));
    }

    public static async Task<(bool Ok, string? Error, List<OnlineRole> Roles)> AdminListRolesAsync(string apiBaseUrl,
        string sessionToken, int installationId, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "list_roles",
            ["installation_id"] = installationId,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_roles.php", body, ct).ConfigureAwait(false);
        if (!ok)
            return (false, FormatSuperAdminError(err, root), []);
        var list = new List<OnlineRole>();
        if (root.TryGetProperty("roles", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                // InstallationId stays null when the field is missing or JSON null. IsSystem needs
                // exactly 1 or JSON true, so 2 or "1" read as false.
                list.Add(new OnlineRole
                {
                    Id = el.TryGetProperty("id", out var id) && id.TryGetInt32(out var n) ? n : 0,
                    InstallationId = el.TryGetProperty("installation_id", out var ins) && ins.ValueKind != JsonValueKind.Null &&
                                     ins.TryGetInt32(out var inst)
                        ? inst
                        : null,
                    RoleCode = JsonOptionalString(el, "role_code") ?? "",
                    DisplayName = JsonOptionalString(el, "display_name") ?? "",
                    IsSystem = el.TryGetProperty("is_system", out var sys) && sys.ValueKind != JsonValueKind.Null &&
                               ((sys.ValueKind == JsonValueKind.Number && sys.GetInt32() == 1) ||
                                sys.ValueKind == JsonValueKind.True),
                });
            }
        }
        return (true, null, list);
    }

    public static async Task<(bool Ok, string? Error, int RoleId)> AdminCreateRoleAsync(string apiBaseUrl,
        string sessionToken, int installationId, string roleCode, string displayName, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "create_role",
            ["installation_id"] = installationId,
            ["role_code"] = roleCode,
            ["display_name"] = displayName,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_roles.php", body, ct).ConfigureAwait(false);
        if (!ok)
            return (false, FormatSuperAdminError(err, root), 0);
        // A 0 RoleId with Ok true means the reply carried no integer id.
        var id = root.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var n) ? n : 0;
        return (true, null, id);
    }

    public static async Task<(bool Ok, string? Error)> AdminDeleteRoleAsync(string apiBaseUrl, string sessionToken,
        int roleId, CancellationToken ct = default)
    {
        // Only the role id is sent along with the session token and action; the installation is
        // not named.
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "delete_role",
            ["role_id"] = roleId,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_roles.php", body, ct).ConfigureAwait(false);
        return (ok, FormatSuperAdminError(err, root));
    }

    public static async Task<(bool Ok, string? Error, List<ScreenPermission> Permissions)> AdminGetRolePermissionsAsync(
        string apiBaseUrl, string sessionToken, int roleId, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "get_permissions",
            ["role_id"] = roleId,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_roles.php", body, ct).ConfigureAwait(false);
        if (!ok)
            return (false, FormatSuperAdminError(err, root), []);
        var list = new List<ScreenPermission>();
        // A missing permissions array gives an empty list with Ok true, as in
        // FetchPermissionsAsync.
        if (root.TryGetProperty("permissions", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
                list.Add(ParseScreenPermission(el));
        }
        return (true, null, list);
    }

    public static async Task<(bool Ok, string? Error, int RoleId)> AdminSaveRolePermissionsAsync(string apiBaseUrl,
        string sessionToken, int roleId, int installationId, IEnumerable<ScreenPermission> permissions,
        CancellationToken ct = default)
    {
        // Each permission becomes a plain dictionary with 1 or 0 flags. ToList reads the incoming
        // sequence once, before the request is built.
        var perms = permissions.Select(p => new Dictionary<string, object?>
        {
            ["screen_key"] = p.ScreenKey,
            ["can_show"] = p.CanShow ? 1 : 0,
            ["can_read"] = p.CanRead ? 1 : 0,
            ["can_write"] = p.CanWrite ? 1 : 0,
        }).ToList();
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "save_permissions",
            ["role_id"] = roleId,
            ["installation_id"] = installationId,
            ["permissions"] = perms,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_roles.php", body, ct).ConfigureAwait(false);
        if (!ok)
            return (false, FormatSuperAdminError(err, root), 0);
        // When the reply has an integer role_id, it is returned instead of the roleId that was
        // passed. Otherwise the passed roleId comes back unchanged.
        var id = root.TryGetProperty("role_id", out var idEl) && idEl.TryGetInt32(out var n) ? n : roleId;
        return (true, null, id);
    }

    public static async Task<(bool Ok, string? Error, List<OnlinePortalUser> Users)> AdminListPendingUsersAsync(
        string apiBaseUrl, string sessionToken, CancellationToken ct = default)
    {
        // Differs from AdminListUsersAsync only in the action and in sending neither pending_only
        // nor installation_id.
        var body = new Dictionary<string, object?> { ["session_token"] = sessionToken, ["action"] = "list_pending" };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_users.php", body, ct).ConfigureAwait(false);
        if (!ok)
            return (false, FormatSuperAdminError(err, root), []);
        return (true, null, ParsePortalUsers(root));
    }

    public static async Task<(bool Ok, string? Error, List<OnlinePortalUser> Users)> AdminListUsersAsync(string apiBaseUrl,
        string sessionToken, bool pendingOnly, int installationId = 0, CancellationToken ct = default)
    {
        // installationId defaults to 0 and is always included, so 0 reaches the server as a value,
        // not an absent key.
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "list",
            ["pending_only"] = pendingOnly ? 1 : 0,
            ["installation_id"] = installationId,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_users.php", body, ct).ConfigureAwait(false);
        if (!ok)
            return (false, FormatSuperAdminError(err, root), []);
        return (true, null, ParsePortalUsers(root));
    }

    public static async Task<(bool Ok, string? Error)> AdminApproveUserAsync(string apiBaseUrl, string sessionToken,
        int userId, int installationId, string roleName, CancellationToken ct = default)
    {
        // roleName is sent as given, with no trimming, next to the user and installation ids.
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "approve",
            ["user_id"] = userId,
            ["installation_id"] = installationId,
            ["role_name"] = roleName,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_users.php", body, ct).ConfigureAwait(false);
        return (ok, FormatSuperAdminError(err, root));
    }

    public static async Task<(bool Ok, string? Error)> AdminRejectUserAsync(string apiBaseUrl, string sessionToken,
        int userId, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "reject",
            ["user_id"] = userId,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_users.php", body, ct).ConfigureAwait(false);
        return (ok, FormatSuperAdminError(err, root));
    }

    public static async Task<(bool Ok, string? Error)> AdminSetUserActiveAsync(string apiBaseUrl, string sessionToken,
        int userId, bool isActive, CancellationToken ct = default)
    {
        // The active flag is sent as 1 or 0.
        var body = new Dictionary<string, object?>
        {
            ["session_token"] = sessionToken,
            ["action"] = "set_active",
            ["user_id"] = userId,
            ["is_active"] = isActive ? 1 : 0,
        };
        var (ok, err, root) = await PostSuperAdminAsync(apiBaseUrl, "/auth/sa_users.php", body, ct).ConfigureAwait(false);
        return (ok, FormatSuperAdminError(err, root));
    }

    /// <summary>
    /// Used by both user listings. A missing or non-array users field gives an empty list.
    /// </summary>
    private static List<OnlinePortalUser> ParsePortalUsers(JsonElement root)
    {
        var list = new List<OnlinePortalUser>();
        if (!root.TryGetProperty("users", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var el in arr.EnumerateArray())
        {
            // Ids default to 0, strings to "" and flags go through Boolish, so 1, "1" and true all
            // count. CreatedUtc is the only field left nullable.
            list.Add(new OnlinePortalUser
            {
                Id = el.TryGetProperty("id", out var id) && id.TryGetInt32(out var n) ? n : 0,
                InstallationId = el.TryGetProperty("installation_id", out var inst) && inst.TryGetInt32(out var i) ? i : 0,
                Username = JsonOptionalString(el, "username") ?? "",
                RoleName = JsonOptionalString(el, "role_name") ?? "",
                IsActive = Boolish(el, "is_active"),
                IsApproved = Boolish(el, "is_approved"),
                CreatedUtc = JsonOptionalString(el, "created_utc"),
                ShopLabel = JsonOptionalString(el, "shop_label") ?? "",
                LicenseKey = JsonOptionalString(el, "license_key") ?? "",
                InstallationActive = Boolish(el, "installation_active"),
            });
        }
        return list;
    }

    /// <summary>
    /// Merges the top-level error with the reply's error_detail for the admin calls. When either is
    /// blank, the other is returned alone.
    /// </summary>
    private static string? FormatSuperAdminError(string? err, JsonElement root)
    {
        // A default root, left by a send or parse failure, has kind Undefined and no fields to
        // read.
        if (root.ValueKind == JsonValueKind.Undefined || root.ValueKind == JsonValueKind.Null)
            return err;
        var detail = JsonOptionalString(root, "error_detail");
        if (string.IsNullOrWhiteSpace(detail))
            return err;
        if (string.IsNullOrWhiteSpace(err))
            return detail;
        // Avoids repeating text: err "Role not found: admin" with detail "ADMIN" stays unchanged,
        // since the check ignores case.
        if (err.Contains(detail, StringComparison.OrdinalIgnoreCase))
            return err;
        // Otherwise err "Forbidden" with detail "role missing" becomes "Forbidden (role missing)".
        return err + " (" + detail + ")";
    }

    /// <summary>
    /// is_active and is_trial need exactly 1 or JSON true, unlike Boolish, so 2 or "1" read as
    /// false. MaxSystems and MaxUsers fall back to 2 and 10 when absent. DbPort is null when the
    /// field is missing or JSON null.
    /// </summary>
    private static OnlineInstallation ParseInstallation(JsonElement el) => new()
    {
        Id = JsonInt(el, "id"),
        LicenseKey = JsonOptionalString(el, "license_key") ?? "",
        ApiSecret = JsonOptionalString(el, "api_secret") ?? "",
        ShopLabel = JsonOptionalString(el, "shop_label") ?? "",
        ShopAddress = JsonOptionalString(el, "shop_address") ?? "",
        ShopPhone = JsonOptionalString(el, "shop_phone") ?? "",
        OwnerName = JsonOptionalString(el, "owner_name") ?? "",
        ContactEmail = JsonOptionalString(el, "contact_email") ?? "",
        SubscriptionValidTo = JsonOptionalString(el, "subscription_valid_to"),
        IsActive = el.TryGetProperty("is_active", out var a) &&
                   ((a.ValueKind == JsonValueKind.Number && a.GetInt32() == 1) || a.ValueKind == JsonValueKind.True),
        IsTrial = el.TryGetProperty("is_trial", out var t) &&
                  ((t.ValueKind == JsonValueKind.Number && t.GetInt32() == 1) || t.ValueKind == JsonValueKind.True),
        MaxSystems = el.TryGetProperty("max_systems", out var ms) && ms.TryGetInt32(out var mv) ? mv : 2,
        MaxUsers = el.TryGetProperty("max_users", out var mu) && mu.TryGetInt32(out var mu2) ? mu2 : 10,
        DbEngine = JsonOptionalString(el, "db_engine") ?? "mariadb",
        DbPort = el.TryGetProperty("db_port", out var dp) && dp.ValueKind != JsonValueKind.Null && dp.TryGetInt32(out var dpv) ? dpv : null,
    };

    /// <summary>
    /// Missing text fields become "" and sort_order becomes 0. The three flags accept true,
    /// non-zero numbers, "1" and "true".
    /// </summary>
    private static ScreenPermission ParseScreenPermission(JsonElement el) => new()
    {
        ScreenKey = JsonOptionalString(el, "screen_key") ?? "",
        DisplayName = JsonOptionalString(el, "display_name") ?? "",
        MenuGroup = JsonOptionalString(el, "menu_group") ?? "",
        SortOrder = el.TryGetProperty("sort_order", out var so) && so.TryGetInt32(out var sv) ? sv : 0,
        CanShow = Boolish(el, "can_show"),
        CanRead = Boolish(el, "can_read"),
        CanWrite = Boolish(el, "can_write"),
    };

    /// <summary>
    /// A missing or null field gives false. The checks run in order: booleans first, then numbers,
    /// then text.
    /// </summary>
    private static bool Boolish(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return false;
        if (p.ValueKind == JsonValueKind.True) return true;
        if (p.ValueKind == JsonValueKind.False) return false;
        // Any non-zero integer is true, such as 2 or -1, and 0 is false.
        if (p.ValueKind == JsonValueKind.Number) return p.GetInt32() != 0;
        // Strings "1" and "true" are true in any letter case. "yes", "0" and "" are false, as are
        // arrays and objects, whose raw text never matches.
        return string.Equals(p.ToString(), "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(p.ToString(), "true", StringComparison.OrdinalIgnoreCase);
    }
}
