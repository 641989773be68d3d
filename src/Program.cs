/*
 * Runs a local HTTP server on port 3000 that pairs drivers' phones, receives their GPS positions
 * and keeps drivers, company settings and a JSON Lines history in files under a data directory,
 * and it also opens a desktop control window once a license is present. Phones use only the pair,
 * heartbeat and location endpoints, while management endpoints are limited to loopback callers by
 * LocalOnly. File reads and writes share one lock, and the in-memory live map holds the last
 * accepted position of each device. Startup order matters: the server starts, the license is
 * loaded or activated on an STA thread, then hourly archive downloads run until the window closes
 * and the server stops.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Http;
using System.Windows;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://0.0.0.0:3000");
var app = builder.Build();
// A single monitor guards every data file; C# lock is re-entrant, so endpoints that hold it can
// still call LoadDevices or SaveDevices, which take it again.
var fileLock = new object();
ControlCenterWindow? mainWindow = null;
var cloudConfig = CloudConfig.Load();
var configuredDataDirectory = Environment.GetEnvironmentVariable("TLC_DATA_DIR");
// An empty or blank TLC_DATA_DIR counts as unset and falls back to the per-user local application
// data folder.
var preferredDataDirectory = string.IsNullOrWhiteSpace(configuredDataDirectory)
    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TransportLiveControl", "data")
    : configuredDataDirectory;
string dataDirectory;
// Creating and deleting a probe file shows the folder is writable; only access and IO errors
// switch to the folder next to the executable, and any other exception ends startup.
try
{
    Directory.CreateDirectory(preferredDataDirectory);
    var writeTest = Path.Combine(preferredDataDirectory, ".write-test");
    using (File.Create(writeTest)) { }
    File.Delete(writeTest);
    dataDirectory = preferredDataDirectory;
}
catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
{
    dataDirectory = Path.Combine(AppContext.BaseDirectory, "data");
    Directory.CreateDirectory(dataDirectory);
}
var devicesFile = Path.Combine(dataDirectory, "devices.json");
var historyFile = Path.Combine(dataDirectory, "locations.jsonl");
var companyFile = Path.Combine(dataDirectory, "company.json");
var languageFile = Path.Combine(dataDirectory, "app-language.txt");
// Device and company files are written indented, while history records use the compact options so
// each record stays on one line, which ReadHistory relies on.
var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };
var historyJsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = false };

// En una instalación nueva toma los datos de pruebas incluidos en el programa.
var bundledDataDirectories = new[]
{
    Path.Combine(AppContext.BaseDirectory, "data"),
    Path.Combine(AppContext.BaseDirectory, "TransportLiveControl-Windows", "publish", "data"),
    Path.Combine(AppContext.BaseDirectory, "transport-tracker", "data")
};
// A bundled devices.json is copied only when the target is missing and the source trims to
// something other than empty or "[]"; the first matching folder in the list wins.
if (!File.Exists(devicesFile))
{
    var sourceDevices = bundledDataDirectories
        .Select(path => Path.Combine(path, "devices.json"))
        .FirstOrDefault(path => File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } content && content != "[]");
    if (sourceDevices != null) File.Copy(sourceDevices, devicesFile, overwrite: true);
}
// History is seeded from the first bundled locations.jsonl with a non-zero length, with no check
// of its content.
if (!File.Exists(historyFile))
{
    var sourceHistory = bundledDataDirectories
        .Select(path => Path.Combine(path, "locations.jsonl"))
        .FirstOrDefault(path => File.Exists(path) && new FileInfo(path).Length > 0);
    if (sourceHistory != null) File.Copy(sourceHistory, historyFile, overwrite: true);
}
// When no bundled data was found, empty defaults are written so later reads never meet a missing
// file.
if (!File.Exists(devicesFile)) File.WriteAllText(devicesFile, "[]");
if (!File.Exists(historyFile)) File.WriteAllText(historyFile, "");
if (!File.Exists(companyFile))
{
    // A new company starts on the free plan with one vehicle; ConnectionCode is left unset here
    // and is generated the first time LoadCompany reads the file.
    File.WriteAllText(companyFile, JsonSerializer.Serialize(new Company
    {
        Id = Guid.NewGuid().ToString(),
        Name = "Mi empresa",
        Plan = "free",
        SubscriptionStatus = "active",
        VehicleLimit = 1,
        CreatedAt = DateTime.UtcNow
    }, jsonOptions));
}

// Keyed by device Id and held only in memory, so after a restart the map is empty and the first
// fix from each phone skips the jump and no-movement filters.
var live = new ConcurrentDictionary<string, LocationRecord>();
// Eight marker colors; new devices take the first one not already used and wrap by count once all
// eight are taken.
var vehicleColors = new[]
{
    "#cf2027", "#1f9ed6", "#36a269", "#e58b25",
    "#8f63d8", "#2f6fe4", "#d84f9a", "#c2a51d"
};

// This route has no LocalOnly filter, so any caller on the network can read the server address and
// company Id.
app.MapGet("/api/info", () => Results.Ok(new { ok = true, serverAddress = LocalNetwork(), companyId = LoadCompany().Id, utc = DateTime.UtcNow }));
app.MapGet("/api/company", () =>
{
    var company = LoadCompany();
    var devices = LoadDevices();
    return Results.Ok(new { company, activeVehicles = devices.Count(item => item.Active), configuredVehicles = devices.Count });
});
app.MapGet("/api/devices", () => Results.Ok(new { devices = LoadDevices() })).AddEndpointFilter(LocalOnly);
app.MapGet("/api/live", () => Results.Ok(new { locations = live.Values })).AddEndpointFilter(LocalOnly);
// A missing limit means 500, and values are clamped, so 0 becomes 1 and 10000 becomes 5000.
app.MapGet("/api/history", (int? limit) => Results.Ok(new { locations = ReadHistory(Math.Clamp(limit ?? 500, 1, 5000)) })).AddEndpointFilter(LocalOnly);
// Only the last 5000 history lines are scanned, so older overspeed events are not returned.
app.MapGet("/api/overspeed", () => Results.Ok(new
{
    events = ReadHistory(5000).Where(item => item.Speeding)
})).AddEndpointFilter(LocalOnly);
// Cierra el panel principal y la aplicación completa de Windows.
app.MapPost("/api/shutdown", () =>
{
    // The request runs on a server thread, so Close is queued on the window's dispatcher; before a
    // window exists or after it is disposed nothing is closed and the reply is still ok.
    if (mainWindow is { IsDisposed: false } window)
        window.Dispatcher.InvokeAsync(window.Close);
    return Results.Ok(new { ok = true });
}).AddEndpointFilter(LocalOnly);
app.MapPost("/api/devices", (DeviceInput input) =>
{
    // Holding the lock across load, check and save keeps two concurrent creations from both
    // passing the limit check or overwriting each other's save.
    lock (fileLock)
    {
        var devices = LoadDevices();
        var company = LoadCompany();
        var activeCount = devices.Count(item => item.Active);
        // Only active devices count, so with the free limit of 1 and one active device the request
        // gets 403, while paused devices do not block it.
        if (company.SubscriptionStatus != "active" || activeCount >= company.VehicleLimit)
        {
            return Results.Json(new
            {
                ok = false,
                error = $"Has alcanzado el limite de vehiculos del plan {company.Plan}.",
                limitReached = true,
                plan = company.Plan,
                vehicleLimit = company.VehicleLimit
            }, statusCode: 403);
        }
        // GetInt32 excludes its upper bound, so codes run from 100000 to 999998; the loop redraws
        // until no existing device has the same code.
        var pairCode = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        while (devices.Any(item => item.PairCode == pairCode)) pairCode = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        // The color is the first palette entry no device uses; with eight devices already holding
        // all eight colors the ninth gets index 8 % 8, the first color.
        var device = new Device
        {
            Id = Guid.NewGuid().ToString(),
            PairCode = pairCode,
            Phone = input.Phone.Trim(),
            DriverName = input.DriverName.Trim(),
            Vehicle = input.Vehicle.Trim(),
            VehicleType = NormalizeVehicleType(input.VehicleType),
            MaxSpeedKmh = input.MaxSpeedKmh,
            Active = true,
            Color = vehicleColors.FirstOrDefault(color => devices.All(item => item.Color != color)) ?? vehicleColors[devices.Count % vehicleColors.Length],
            CreatedAt = DateTime.UtcNow
        };
        devices.Add(device);
        SaveDevices(devices);
        return Results.Created("/api/devices", new { ok = true, device });
    }
}).AddEndpointFilter(LocalOnly);

app.MapPost("/api/company/update", (CompanyUpdate input) =>
{
    var company = LoadCompany();
    company.Name = input.Name.Trim();
    company.Email = input.Email.Trim();
    SaveCompany(company);
    return Results.Ok(new { ok = true, company });
}).AddEndpointFilter(LocalOnly);
app.MapPost("/api/company/plan", (PlanUpdate input) =>
{
    // The value is trimmed and lowercased before the check, so " Pro " is accepted as "pro".
    var plan = input.Plan.Trim().ToLowerInvariant();
    if (plan is not ("free" or "basic" or "pro" or "enterprise"))
        return Results.BadRequest(new { ok = false, error = "Plan no valido" });

    var company = LoadCompany();
    company.Plan = plan;
    company.SubscriptionStatus = "active";
    // PlanVehicleLimit maps the accepted names to counts, and any name it does not list gets 1.
    company.VehicleLimit = PlanVehicleLimit(plan);
    company.UpdatedAt = DateTime.UtcNow;
    SaveCompany(company);

    // Conserva siempre a los conductores más antiguos activos y pausa el resto.
    var devices = LoadDevices().OrderBy(item => item.CreatedAt).ToList();
    // Devices sorted by CreatedAt: moving to basic with seven devices keeps the oldest five active
    // and pauses two, and a later raise of the limit reactivates paused ones in the same order.
    for (var index = 0; index < devices.Count; index++)
    {
        devices[index].Active = index < company.VehicleLimit;
        // Paused vehicles are dropped from the live map so they disappear from the map right away
        // instead of showing a stale position.
        if (!devices[index].Active) live.TryRemove(devices[index].Id, out _);
    }
    SaveDevices(devices);
    return Results.Ok(new
    {
        ok = true,
        company,
        active = devices.Count(item => item.Active),
        paused = devices.Count(item => !item.Active)
    });
});

app.MapPost("/api/devices/update", (DeviceUpdate input) =>
{
    lock (fileLock)
    {
        var devices = LoadDevices();
        var device = devices.FirstOrDefault(item => item.Id == input.Id);
        if (device == null) return Results.NotFound(new { ok = false, error = "Conductor no encontrado" });
        device.Phone = input.Phone.Trim();
        device.DriverName = input.DriverName.Trim();
        device.Vehicle = input.Vehicle.Trim();
        device.VehicleType = NormalizeVehicleType(input.VehicleType);
        device.MaxSpeedKmh = input.MaxSpeedKmh;
        device.UpdatedAt = DateTime.UtcNow;
        SaveDevices(devices);
        return Results.Ok(new { ok = true, device });
    }
}).AddEndpointFilter(LocalOnly);
app.MapPost("/api/devices/delete", (DeviceDelete input) =>
{
    lock (fileLock)
    {
        var devices = LoadDevices();
        var device = devices.FirstOrDefault(item => item.Id == input.Id);
        if (device == null) return Results.NotFound(new { ok = false, error = "Conductor no encontrado" });
        devices.Remove(device);
        SaveDevices(devices);
        live.TryRemove(device.Id, out _);
        return Results.Ok(new { ok = true });
    }
}).AddEndpointFilter(LocalOnly);

// Pairing needs the company connection code, matched case-insensitively, plus the device's
// six-digit pair code, matched exactly after trimming.
app.MapPost("/api/pair", (PairInput input) =>
{
    lock (fileLock)
    {
        var company = LoadCompany();
        if (!string.Equals(company.ConnectionCode, input.CompanyCode.Trim(), StringComparison.OrdinalIgnoreCase))
            return Results.BadRequest(new { ok = false, error = "Numero de empresa incorrecto" });
        var devices = LoadDevices();
        var device = devices.FirstOrDefault(item => item.PairCode == input.PairCode.Trim());
        if (device == null) return Results.NotFound(new { ok = false, error = "Codigo de enlace no encontrado" });
        if (!device.Active)
            return Results.Json(new { ok = false, error = "Vehiculo pausado por el limite del plan", limitReached = true }, statusCode: 403);
        // A phone number is enforced only when one was registered for the driver; a blank
        // registered number accepts any phone.
        if (!string.IsNullOrWhiteSpace(device.Phone) && device.Phone != input.Phone.Trim())
            return Results.BadRequest(new { ok = false, error = "El telefono no coincide con el registrado" });
        // Each pairing stores the new browser Id and a fresh token, so the browser Id and token of
        // an earlier pairing no longer match this device.
        device.BrowserDeviceId = input.BrowserDeviceId.Trim();
        device.AuthToken = CreateAuthToken();
        device.PairedAt = DateTime.UtcNow;
        SaveDevices(devices);
        return Results.Ok(new { ok = true, companyId = company.Id, companyName = company.Name, device, authToken = device.AuthToken });
    }
});

// Heartbeats only refresh LastSeen; any exception, such as unreadable data files, is returned as a
// 400 with its message instead of a server error.
app.MapPost("/api/heartbeat", (HttpRequest request, HeartbeatInput input) =>
{
    try
    {
        lock (fileLock)
        {
            var devices = LoadDevices();
            var device = devices.FirstOrDefault(item => item.BrowserDeviceId == input.BrowserDeviceId.Trim());
            if (device == null) return Results.BadRequest(new { ok = false, error = "Telefono no enlazado con el programa" });
            // Lookup, token and active checks run in this order, giving 400, 401 and 403
            // respectively, so a paused device with a valid token gets 403.
            if (!IsAuthorized(request, device)) return Results.Json(new { ok = false, error = "Acceso del telefono no autorizado. Vuelve a enlazarlo." }, statusCode: 401);
            if (!device.Active) return Results.Json(new { ok = false, error = "Vehiculo pausado por el limite del plan", limitReached = true }, statusCode: 403);
            device.LastSeen = DateTime.UtcNow;
            SaveDevices(devices);
            return Results.Ok(new { ok = true, deviceId = device.Id, utc = DateTime.UtcNow });
        }
    }
    catch (Exception exception)
    {
        return Results.BadRequest(new { ok = false, error = exception.Message });
    }
});
// A reading passes the same identity, token and active checks as a heartbeat, then the GPS
// filters, and only then is it stored in the live map and the history file.
app.MapPost("/api/location", (HttpRequest request, LocationInput input) =>
{
    lock (fileLock)
    {
        var devices = LoadDevices();
        var device = devices.FirstOrDefault(item => item.BrowserDeviceId == input.BrowserDeviceId.Trim());
        if (device == null) return Results.BadRequest(new { ok = false, error = "Telefono no enlazado con el programa" });
        if (!IsAuthorized(request, device)) return Results.Json(new { ok = false, error = "Acceso del telefono no autorizado. Vuelve a enlazarlo." }, statusCode: 401);
        if (!device.Active) return Results.Json(new { ok = false, error = "Vehiculo pausado por el limite del plan", limitReached = true }, statusCode: 403);

        // Descarta mediciones imprecisas y saltos incompatibles con el movimiento.
        // Esto evita que un camión parado aparezca a una velocidad falsa por el margen del GPS.
        if (input.Accuracy is > 100)
            return Results.Ok(new { ok = true, skipped = true, reason = "precision" });
        // Distance is measured from the last accepted record, not the last received one: 0.6 km in
        // 10 seconds gives 0.6 / (10/3600) = 216 km/h, above 190, so it is skipped; the one-second
        // floor keeps the division finite.
        if (live.TryGetValue(device.Id, out var previous))
        {
            var movedKm = DistanceKm(previous.Latitude, previous.Longitude, input.Latitude, input.Longitude);
            var elapsedHours = Math.Max((DateTime.UtcNow - previous.ReceivedAt).TotalHours, 1.0 / 3600.0);
            var calculatedKmh = movedKm / elapsedHours;
            if (movedKm > 0.25 && calculatedKmh > 190)
                return Results.Ok(new { ok = true, skipped = true, reason = "salto_gps" });
            // Under 10 metres with no reported speed or a speed below 3 km/h counts as standing
            // still and is dropped, so a parked vehicle adds no history lines.
            if (movedKm < 0.01 && input.SpeedKmh is null or < 3)
                return Results.Ok(new { ok = true, skipped = true, reason = "sin_movimiento" });
        }

        // Skipped readings return before this point, so LastSeen and LastLocationAt only move on
        // accepted positions.
        device.LastSeen = DateTime.UtcNow;
        device.LastLocationAt = DateTime.UtcNow;
        SaveDevices(devices);
        // With MaxSpeedKmh 90, a reported 95 is speeding; a limit of 0 or less, or a missing
        // speed, never flags speeding, and the computed speed is not used here.
        var speeding = input.SpeedKmh is not null && device.MaxSpeedKmh > 0 && input.SpeedKmh > device.MaxSpeedKmh;
        var record = new LocationRecord
        {
            DeviceId = device.Id,
            BrowserDeviceId = input.BrowserDeviceId,
            PairCode = device.PairCode,
            Phone = device.Phone,
            DriverName = device.DriverName,
            Vehicle = device.Vehicle,
            VehicleType = device.VehicleType,
            Latitude = input.Latitude,
            Longitude = input.Longitude,
            SpeedKmh = input.SpeedKmh,
            MaxSpeedKmh = device.MaxSpeedKmh,
            Color = device.Color,
            Speeding = speeding,
            Accuracy = input.Accuracy,
            Battery = input.Battery,
            SentAt = input.SentAt ?? DateTime.UtcNow,
            ReceivedAt = DateTime.UtcNow
        };
        live[device.Id] = record;
        // One compact JSON object per line is appended; the file only grows, and readers keep just
        // the tail they ask for.
        File.AppendAllText(historyFile, JsonSerializer.Serialize(record, historyJsonOptions) + Environment.NewLine);
        return Results.Ok(new { ok = true, speeding });
    }
});

// Reads devices.json and repairs entries in place, giving blank colors a palette value and mapping
// vehicle types to the four known values, then writes the file back only if something changed.
List<Device> LoadDevices()
{
    lock (fileLock)
    {
        // A file holding JSON null yields an empty list; malformed JSON throws to the caller.
        var devices = JsonSerializer.Deserialize<List<Device>>(File.ReadAllText(devicesFile), jsonOptions) ?? new();
        var changed = false;
        for (var index = 0; index < devices.Count; index++)
        {
            if (string.IsNullOrWhiteSpace(devices[index].Color))
            {
                // The used set is rebuilt for each device, so colors given earlier in this loop
                // count as taken: if the first and third devices lack a color and the second has
                // the first palette color, they get the second and third.
                var used = devices.Select(item => item.Color).Where(color => !string.IsNullOrWhiteSpace(color)).ToHashSet();
                devices[index].Color = vehicleColors.FirstOrDefault(color => !used.Contains(color))
                    ?? vehicleColors[index % vehicleColors.Length];
                changed = true;
            }

            // Normaliza los tipos antiguos/sin tipo para que el marcador y el filtro utilicen siempre un valor válido.
            var normalizedVehicleType = NormalizeVehicleType(devices[index].VehicleType);
            if (devices[index].VehicleType != normalizedVehicleType)
            {
                devices[index].VehicleType = normalizedVehicleType;
                changed = true;
            }
        }
        if (changed) File.WriteAllText(devicesFile, JsonSerializer.Serialize(devices, jsonOptions));
        return devices;
    }
}
// Overwrites the whole file with the given list, so callers must pass the full list they loaded,
// not a subset.
void SaveDevices(List<Device> devices)
{
    lock (fileLock) File.WriteAllText(devicesFile, JsonSerializer.Serialize(devices, jsonOptions));
}
// Reads the company file, throwing if it holds JSON null, and on first read generates and saves a
// connection code when none is stored.
Company LoadCompany()
{
    lock (fileLock)
    {
        var company = JsonSerializer.Deserialize<Company>(File.ReadAllText(companyFile), jsonOptions) ?? throw new InvalidOperationException("No se pudo leer la empresa");
        if (string.IsNullOrWhiteSpace(company.ConnectionCode))
        {
            // Migra empresas creadas previamente antes de existir el número operativo.
            company.ConnectionCode = CreateConnectionCode();
            File.WriteAllText(companyFile, JsonSerializer.Serialize(company, jsonOptions));
        }
        return company;
    }
}
void SaveCompany(Company company)
{
    lock (fileLock) File.WriteAllText(companyFile, JsonSerializer.Serialize(company, jsonOptions));
}
// Takes the last limit lines of the history file and parses each one, so blank or corrupt lines
// among them make the result shorter than limit.
List<LocationRecord> ReadHistory(int limit)
{
    lock (fileLock)
    {
        var output = new List<LocationRecord>();
        // ReadLines streams the file, though TakeLast still reads through to the end to find the
        // tail.
        foreach (var raw in File.ReadLines(historyFile).TakeLast(limit))
        {
            // Trimming a leading byte-order mark keeps the first line of a file saved with one
            // from failing to parse.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0) continue;
            try
            {
                var record = JsonSerializer.Deserialize<LocationRecord>(line, jsonOptions);
                if (record != null) output.Add(record);
            }
            catch (JsonException)
            {
                // Ignora una línea corrupta del diario para no paralizar el mapa en vivo.
            }
        }
        return output;
    }
}

var pageAssembly = Assembly.GetExecutingAssembly();
var pageResourcePrefix = pageAssembly.GetName().Name + ".web.";
var contentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    [".html"] = "text/html; charset=utf-8",
    [".css"] = "text/css; charset=utf-8",
    [".js"] = "application/javascript; charset=utf-8",
    [".json"] = "application/json; charset=utf-8"
};
// This catch-all serves pages embedded in the assembly; routes with literal api segments take
// precedence over it, so it only answers other paths.
app.MapGet("/{**path}", (string? path) =>
{
    // An empty path serves programa.html, and slashes become dots to match embedded resource
    // names, so css/app.css is looked up as the prefix plus css.app.css.
    var relativePath = string.IsNullOrWhiteSpace(path) ? "programa.html" : path.Replace('/', '.');
    var resourceName = pageResourcePrefix + relativePath;
    var stream = pageAssembly.GetManifestResourceStream(resourceName);
    if (stream == null) return Results.NotFound("No encontrado");
    // Extensions outside the table are served as application/octet-stream.
    var contentType = contentTypes.GetValueOrDefault(Path.GetExtension(relativePath), "application/octet-stream");
    return Results.Stream(stream, contentType);
});
// The server starts before any window, so it answers while the license dialog or control window is
// open.
await app.StartAsync();

var licenseFile = Path.Combine(dataDirectory, "commercial-license.json");
var installFile = Path.Combine(dataDirectory, "installation-id.txt");
// The installation Id is created once and kept in the data directory, so license activation sees
// the same Id on later runs.
var installationId = File.Exists(installFile) ? File.ReadAllText(installFile).Trim() : Guid.NewGuid().ToString("N");
if (!File.Exists(installFile)) File.WriteAllText(installFile, installationId);
using var archiveCancellation = new CancellationTokenSource();
// Signals the main thread once the desktop thread knows whether a license exists, which also means
// mainWindow and AdminToken are set when one does.
using var licenseReady = new ManualResetEventSlim(false);
LicenseState? activeLicense = null;

// Runs the whole desktop lifecycle: load a stored license, otherwise show the activation dialog,
// then open the control window and block in the message loop until it closes.
var desktopThread = new Thread(() =>
{
    var appLifecycle = new System.Windows.Application();
    activeLicense = LicenseState.Load(licenseFile);
    if (activeLicense == null)
    {
        var activation = new LicenseActivationWindow(
            cloudConfig.PublicUrl.TrimEnd('/'), installationId, licenseFile, languageFile);
        // A cancelled or failed activation leaves activeLicense null.
        activeLicense = activation.ShowDialog() == true ? activation.ActivatedLicense : null;
    }
    if (activeLicense == null)
    {
        // Without a license the event is still set, so the main thread stops waiting and shuts the
        // server down instead of hanging.
        licenseReady.Set();
        return;
    }
    // The license token must be in place before the window is built and before the archive task
    // creates its client, which reads it once.
    cloudConfig.AdminToken = activeLicense.AccessToken;
    var controlWindow = new ControlCenterWindow(
        Path.Combine(dataDirectory, "WebView2"),
        cloudConfig.PublicUrl.TrimEnd('/') + "/programa.html",
        cloudConfig.AdminToken);
    mainWindow = controlWindow;
    licenseReady.Set();
    appLifecycle.Run(controlWindow);
});
// Windows desktop UI objects require a single-threaded apartment, so this must be set before
// Start.
desktopThread.SetApartmentState(ApartmentState.STA);
desktopThread.Start();
licenseReady.Wait();
// No license: wait for the desktop thread to finish, stop the server and leave without starting
// archive synchronization.
if (activeLicense == null)
{
    desktopThread.Join();
    await app.StopAsync();
    return;
}

// El servidor local no bloquea el arranque del panel. Mientras el panel queda abierto,
// la copia descarga de forma automática y acumulativa sus días de historial completados.
var archiveTask = RunArchiveSynchronizationAsync(cloudConfig, archiveCancellation.Token);
// The program lives as long as the control window; closing it ends the thread, then archiving is
// cancelled and the server stopped.
desktopThread.Join();
archiveCancellation.Cancel();
// The cancelled hourly delay throws OperationCanceledException out of the task, which is expected
// here and swallowed.
try { await archiveTask; } catch (OperationCanceledException) { }
await app.StopAsync();
// Maps a lowercased plan name to a vehicle count; any name not listed, including free, gets 1.
static int PlanVehicleLimit(string plan) => plan.ToLowerInvariant() switch
{
    "starter" => 3,
    "basic" => 5,
    "pro" => 20,
    _ => 1
};
// Accepts English and Spanish names case-insensitively after trimming; null, blank or unknown
// types become van, so " Moto " yields motorcycle.
static string NormalizeVehicleType(string? type) => type?.Trim().ToLowerInvariant() switch
{
    "car" or "coche" => "car",
    "motorcycle" or "moto" or "motocicleta" => "motorcycle",
    "bus" or "autobus" or "autobús" => "bus",
    "van" or "furgo" or "furgoneta" or "camioneta" => "van",
    _ => "van"
};
// Builds an 8-character code from a 32-symbol alphabet; because 256 is a multiple of 32, the
// modulo gives each symbol the same chance.
static string CreateConnectionCode()
{
    const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    Span<byte> buffer = stackalloc byte[8];
    RandomNumberGenerator.Fill(buffer);
    Span<char> result = stackalloc char[8];
    for (var index = 0; index < result.Length; index++)
        result[index] = letters[buffer[index] % letters.Length];
    return new string(result);
}
// 32 random bytes become 64 lowercase hex characters, which IsAuthorized compares in full.
static string CreateAuthToken()
{
    var bytes = RandomNumberGenerator.GetBytes(32);
    return Convert.ToHexString(bytes).ToLowerInvariant();
}
static string LocalNetwork()
{
    var hostEntry = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
    var address = hostEntry.AddressList.FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip));
    return $"http://{address ?? IPAddress.Loopback}:3000";
}
// Haversine great-circle distance on a 6371 km sphere: a change of 0.001 degrees of latitude gives
// about 0.111 km.
static double DistanceKm(double latitude1, double longitude1, double latitude2, double longitude2)
{
    const double earthRadiusKm = 6371.0;
    var latitudeDelta = (latitude2 - latitude1) * Math.PI / 180.0;
    var longitudeDelta = (longitude2 - longitude1) * Math.PI / 180.0;
    var firstLatitude = latitude1 * Math.PI / 180.0;
    var secondLatitude = latitude2 * Math.PI / 180.0;
    var a = Math.Sin(latitudeDelta / 2) * Math.Sin(latitudeDelta / 2) +
            Math.Cos(firstLatitude) * Math.Cos(secondLatitude) *
            Math.Sin(longitudeDelta / 2) * Math.Sin(longitudeDelta / 2);
    return earthRadiusKm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
}
// Los conductores y el programa solo se gestionan desde el panel de este equipo; los teléfonos usan pair, heartbeat y location.
static ValueTask<object?> LocalOnly(EndpointFilterInvocationContext context, EndpointFilterDelegate next) =>
    IPAddress.IsLoopback(context.HttpContext.Connection.RemoteIpAddress ?? IPAddress.None)
        ? next(context)
        : ValueTask.FromResult<object?>(Results.Json(new { ok = false, error = "Solo disponible desde este equipo" }, statusCode: 403));
// Accepts the token with or without a Bearer prefix, and a device without a token never passes.
static bool IsAuthorized(HttpRequest request, Device device)
{
    var header = request.Headers.Authorization.ToString();
    if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        header = header[7..].Trim();
    // FixedTimeEquals returns false on different lengths anyway, so checking length first only
    // exits early; the byte comparison itself takes the same time wherever the strings differ.
    if (string.IsNullOrWhiteSpace(device.AuthToken) || device.AuthToken.Length != header.Length)
        return false;
    return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(device.AuthToken), Encoding.UTF8.GetBytes(header));
}

// Copia los días completados del historial cada hora mientras la aplicación permanece abierta.
static async Task RunArchiveSynchronizationAsync(CloudConfig config, CancellationToken cancellationToken)
{
    // One client per run, with the admin token attached to every request.
    using var client = new HttpClient { BaseAddress = new Uri(config.PublicUrl.TrimEnd('/') + "/") };
    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", config.AdminToken);
    while (!cancellationToken.IsCancellationRequested)
    {
        try
        {
            using var response = await client.GetAsync("api/archive/days", cancellationToken);
            response.EnsureSuccessStatusCode();
            var listing = await response.Content.ReadFromJsonAsync<ArchiveDays>(cancellationToken);
            // A missing list or null body means no days this cycle.
            foreach (var day in listing?.Days ?? Array.Empty<string>())
            {
                // Only yyyy-MM-dd names are used, which keeps the name built into the file path to
                // a plain date.
                if (!DateOnly.TryParseExact(day, "yyyy-MM-dd", out _)) continue;
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Transport Live Control", "Historial");
                Directory.CreateDirectory(folder);
                var finalPath = Path.Combine(folder, "historial-" + day + ".csv");
                var temporaryPath = finalPath + ".tmp";
                // A day already saved with content is not downloaded again but is still confirmed
                // below, so a confirmation that failed last time is retried.
                if (!File.Exists(finalPath) || new FileInfo(finalPath).Length == 0)
                {
                    using var download = await client.GetAsync("api/archive/" + day, cancellationToken);
                    download.EnsureSuccessStatusCode();
                    // Downloading to a .tmp file and moving it into place means an interrupted
                    // transfer never leaves a partial CSV under the final name.
                    await using (var output = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        await download.Content.CopyToAsync(output, cancellationToken);
                    File.Move(temporaryPath, finalPath, overwrite: true);
                }
                // Any failed request ends the rest of this cycle's days, and those days are
                // retried an hour later.
                using var confirmation = await client.PostAsync("api/archive/" + day + "/confirm", null, cancellationToken);
                confirmation.EnsureSuccessStatusCode();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
        catch { /* Reintenta en el ciclo horario siguiente. */ }
        // This delay sits outside the try, so cancelling it ends the loop by throwing to the
        // caller rather than by the while condition.
        await Task.Delay(TimeSpan.FromHours(1), cancellationToken);
    }
}
