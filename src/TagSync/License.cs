using System.Net.Http;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;

namespace TagSync;

/// <summary>
/// License handling against Polar's customer-portal license-key API: activate, validate and
/// deactivate are single calls with no credentials. A key's activation limit is enforced by Polar;
/// when it's full, activation answers 403.
///
/// States:
///   Licensed      - activated here and verified within the offline grace period
///   NotActivated  - no key on this computer
///   Ended         - activated before, but Polar no longer grants the key
///   NeedsCheck    - activated, but not verified for longer than the grace period
///
/// The key and the per-machine activation id live in HKCU\Software\TagSync; timestamps are UTC ticks.
/// Deactivating frees the key's seat on this machine, so the workflow for a new machine is:
/// TAGDEACTIVATE on the old one, TAGACTIVATE on the new one.
/// </summary>
internal static class License
{
    // The Polar organization and the TagSync benefit. The benefit id pins validation to TagSync so a
    // key bought for another product on the same organization never reads as a TagSync license.
    private const string OrganizationId = "YOUR-POLAR-ORGANIZATION-ID";
    private const string BenefitId = "YOUR-POLAR-BENEFIT-ID";

    public const string WebsiteUrl = "https://www.vendor.example";
    private const string Api = "https://api.polar.sh/v1/customer-portal/license-keys/";
    // Marker naming the provider the stored values were written for; values without it are dropped.
    private const string Provider = "polar";
    private const int OfflineGraceDays = 30;
    private const int RecheckHours = 24;
    private const string KeyPath = @"Software\TagSync";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // ---- the background entry points --------------------------------------

    /// <summary>At startup: re-check an activated key in the background, at most once a day, so a
    /// revoked or ended subscription turns the state to Ended instead of staying Licensed forever.</summary>
    public static void CheckInBackground()
    {
        DropForeignState();
        if (Read("LicenseKey") == null) return;
        var last = ReadDate("LastChecked");
        if (last != null && (Now - last.Value).TotalHours < RecheckHours) return;
        _ = Task.Run(Validate);
    }

    /// <summary>The current state for the command gate and TAGLICENSE, answered from the stored
    /// marks without touching the network.</summary>
    public static Status Current()
    {
        DropForeignState();

        if (Read("LicenseKey") is not string)
            return new(Kind.NotActivated,
                $"Not activated. Start your 14-day free trial at {WebsiteUrl}, then run TAGACTIVATE and paste the key from your email.");
        if (Read("KeyStatus") == "invalid")
            return new(Kind.Ended,
                $"Your TagSync subscription has ended. Renew at {WebsiteUrl}, then run TAGLICENSE. Your drawings and schedules keep working.");

        var verified = ReadDate("LastVerified");
        if (verified == null || (Now - verified.Value).TotalDays > OfflineGraceDays)
            return new(Kind.NeedsCheck,
                $"TagSync couldn't confirm your license for {OfflineGraceDays} days. " +
                $"Connect to the internet and run TAGLICENSE.");

        var name = Read("Customer");
        return new(Kind.Licensed, "Licensed" + (string.IsNullOrEmpty(name) ? "" : " to " + name) + ". Thank you!");
    }

    // ---- the command gate --------------------------------------------------

    /// <summary>True lets the command run. An Ended or NeedsCheck state is re-validated against
    /// Polar first, so a renewed subscription or a restored connection is picked up at once.</summary>
    public static bool Require(Editor ed)
    {
        var status = Current();
        if (status.Kind is Kind.Ended or Kind.NeedsCheck)
        {
            Validate();
            status = Current();
        }

        if (status.Kind == Kind.Licensed) return true;
        ed.WriteMessage("\nTagSync: " + status.Message);
        return false;
    }

    // ---- Polar operations: activate, validate, deactivate -------------------

    /// <summary>Activates this computer with the key from Polar's e-mail.</summary>
    public static (bool ok, string message) Activate(string key)
    {
        DropForeignState();
        key = key.Trim();
        if (key == "") return (false, "No key entered.");

        if (Read("LicenseKey") == key && Read("InstanceId") is string)
        {
            // Already activated here: a repeat TAGACTIVATE refreshes instead of spending another of
            // the key's seats on a machine that already holds one.
            Validate();
            return (Current().Kind == Kind.Licensed, Current().Message);
        }

        var reply = Call("activate", new { key, organization_id = OrganizationId, label = Environment.MachineName });
        if (reply.Offline)
            return (false, "Couldn't reach the license server. Check your internet connection and try again.");
        if (reply.Status == 404)
            return (false, "That license key wasn't found. Copy it again from your purchase email.");
        if (reply.Status == 403)
            return (false, "This key can't be activated here: it's already active on 2 computers, " +
                "or its subscription has ended. Run TAGDEACTIVATE on another computer, or email support.");
        if (!reply.Ok)
            return (false, $"The license server returned an error ({reply.Status}). Try again in a minute.");

        var instance = Str(reply.Root, "id");
        var license = reply.Root.TryGetProperty("license_key", out var k) ? k : default;

        // A key for another product on the same organization is rejected by its benefit id, and the
        // activation just created is released again.
        if (Str(license, "benefit_id") != BenefitId)
        {
            if (instance != "")
                Call("deactivate", new { key, organization_id = OrganizationId, activation_id = instance });
            return (false, "That license key isn't for TagSync.");
        }

        Write("LicenseKey", key);
        Write("InstanceId", instance);
        Write("KeyStatus", Str(license, "status"));
        Write("Customer", license.ValueKind == JsonValueKind.Object && license.TryGetProperty("customer", out var cust)
            ? Str(cust, "name") : null);
        WriteDate("LastVerified", Now);
        WriteDate("LastChecked", Now);
        return (true, "TagSync is activated on this computer. Thank you!");
    }

    /// <summary>Releases this computer's seat on the key (Polar calls them activations). TAGDEACTIVATE's body.</summary>
    public static (bool ok, string message) Deactivate()
    {
        DropForeignState();
        var key = Read("LicenseKey");
        var instance = Read("InstanceId");
        if (key == null || instance == null)
            return (false, "TagSync isn't activated on this computer.");

        if (Call("deactivate", new { key, organization_id = OrganizationId, activation_id = instance }).Offline)
            return (false, "Couldn't reach the license server, so the activation wasn't released. Try again when you're online.");

        Forget();
        return (true, "TagSync is deactivated on this computer. You can activate the key on another computer now.");
    }

    /// <summary>Re-reads this machine's key from Polar and refreshes the stored marks. Silent on
    /// network and server failures so the cached marks stay authoritative when the machine is offline.</summary>
    public static void Validate()
    {
        DropForeignState();
        var key = Read("LicenseKey");
        var instance = Read("InstanceId");
        if (key == null || instance == null) return;

        var reply = Call("validate", new { key, organization_id = OrganizationId, activation_id = instance, benefit_id = BenefitId });
        if (reply.Offline || reply.Status >= 500) return;

        WriteDate("LastChecked", Now);
        var granted = reply.Ok && Str(reply.Root, "status") == "granted";
        Write("KeyStatus", granted ? "granted" : "invalid");
        if (granted) WriteDate("LastVerified", Now);
    }

    // ---- the API ------------------------------------------------------------

    public record Status(Kind Kind, string Message);

    public enum Kind
    {
        Licensed,
        NotActivated,
        Ended,
        NeedsCheck,
    }

    private record Reply(int Status, JsonElement Root)
    {
        public bool Ok => Status is >= 200 and < 300;
        /// <summary>Status 0: DNS, TLS or timeout - the machine is offline.</summary>
        public bool Offline => Status == 0;
        public string Error => Root.ValueKind == JsonValueKind.Object && Root.TryGetProperty("error", out var e)
            ? e.GetString() ?? "" : "";
    }

    /// <summary>POST to the Polar customer portal. No credentials: the key in the body is what only
    /// the buyer holds, and the organization_id scopes it. Status 0 means the call never happened
    /// (offline or timed out), which callers treat as inconclusive.</summary>
    private static Reply Call(string action, object body)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Api + action)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Accept", "application/json");
            using var response = Http.Send(request);
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var json = string.IsNullOrWhiteSpace(text)
                ? default
                : JsonDocument.Parse(text).RootElement.Clone();
            return new((int)response.StatusCode, json);
        }
        catch (Exception)
        {
            // HttpRequestException and TaskCanceledException (the timeout) alike: no reachable server this time.
            return new(0, default);
        }
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    // ---- local storage ------------------------------------------------------

    private static string? Read(string name) =>
        Registry.CurrentUser.OpenSubKey(KeyPath)?.GetValue(name) as string;

    private static void Write(string name, string? value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (value == null) key.DeleteValue(name, false);
        else key.SetValue(name, value);
    }

    private static DateTime? ReadDate(string name) =>
        long.TryParse(Read(name), out var ticks) ? new DateTime(ticks, DateTimeKind.Utc) : null;

    private static void WriteDate(string name, DateTime d) => Write(name, d.Ticks.ToString());

    /// <summary>Drops every local trace of this machine's activation. Called after the seat is
    /// released, and when the stored values weren't written for this provider.</summary>
    private static void Forget()
    {
        foreach (var name in new[] { "LicenseKey", "InstanceId", "KeyStatus", "LastVerified", "LastChecked", "Customer" })
            Write(name, null);
    }

    /// <summary>Run before any other license logic: values marked for this provider stay, anything
    /// else is forgotten and the marker rewritten, so no Polar call ever acts on another provider's key.</summary>
    private static void DropForeignState()
    {
        if (Read("Provider") == Provider) return;
        Forget();
        Write("Provider", Provider);
    }

    // UTC everywhere: the registry stores ticks.
    private static DateTime Now => DateTime.UtcNow;
}
