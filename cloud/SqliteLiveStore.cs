using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

/// <summary>
/// Result of a driver's pairing call; serialized whole when ok.
/// </summary>
sealed record PairResult(bool ok, string error, string companyId = "", string companyName = "", Device? device = null);

/// <summary>
/// The cloud's store: companies, devices, users, login codes and session tokens in one SQLite file.
/// </summary>
sealed class SqliteLiveStore
{
    private readonly string connectionString;

    /// <summary>
    /// DB_PATH wins. Otherwise the file sits under DATA_ROOT, or /data when that is unset.
    /// </summary>
    public SqliteLiveStore() : this(Environment.GetEnvironmentVariable("DB_PATH")
        ?? Path.Combine(Environment.GetEnvironmentVariable("DATA_ROOT") ?? "/data", "transport-live-control", "transport-live-control.db"))
    {
    }

    public SqliteLiveStore(string dbPath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        // The parent folder must exist before SQLite can create the file.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        connectionString = $"Data Source={dbPath}";
        // "if not exists" makes this safe on every start. An existing file keeps its old table
        // shape, so new columns here do not reach it.
        Execute(@"create table if not exists companies (id text primary key, name text not null, email text not null,
                    plan text not null, subscription_status text not null, vehicle_limit integer not null,
                    stripe_customer_id text not null default '', stripe_subscription_id text not null default '',
                    connection_code text not null unique, created_at text not null, updated_at text);
                  create table if not exists devices (id text primary key, company_id text not null, pair_code text not null,
                    phone text not null, driver_name text not null, vehicle text not null, vehicle_type text not null,
                    max_speed_kmh integer not null, color text not null, active integer not null, auth_token text not null,
                    browser_device_id text, paired_at text, created_at text not null, updated_at text, last_seen text, last_location_at text);
                  create table if not exists users (id text primary key, email text not null unique, password_salt text not null,
                    password_hash text not null, approved integer not null, company_id text not null, created_at text not null);
                  create table if not exists login_codes (email text not null, code text not null, expires_at text not null);
                  create table if not exists sessions (token text primary key, company_id text not null, created_at text not null);");
    }

    public string CreateCompany(string name, string email, string plan) =>
        InsertCompany(name, email, plan, NewUniqueCode("companies", "connection_code"));

    /// <summary>
    /// Companies made this way have no email and the "free" plan.
    /// </summary>
    public string CreateCompanyWithCode(string name, string code) => InsertCompany(name, "", "free", code);

    public Company? FindCompanyByCode(string code) =>
        QueryCompany("select * from companies where upper(connection_code) = upper(@v)", code.Trim());

    public Company? FindCompanyByToken(string token) =>
        QueryCompany("select companies.* from companies join sessions on sessions.company_id = companies.id where sessions.token = @v", token);

    public Company? FindCompanyByStripeCustomerId(string customerId) =>
        QueryCompany("select * from companies where stripe_customer_id = @v and @v <> ''", customerId);

    public Company? FindCompanyByStripeSubscriptionId(string subscriptionId) =>
        QueryCompany("select * from companies where stripe_subscription_id = @v and @v <> ''", subscriptionId);

    public string? RotateCompanyCode(string companyId)
    {
        var code = NewUniqueCode("companies", "connection_code");
        return Execute("update companies set connection_code = @code, updated_at = @now where id = @id",
            ("@code", code), ("@now", Now()), ("@id", companyId)) == 1 ? code : null;
    }

    public void UpdateCompanyName(string companyId, string name, string email) =>
        Execute("update companies set name = @name, email = @email, updated_at = @now where id = @id",
            ("@name", name.Trim()), ("@email", email.Trim()), ("@now", Now()), ("@id", companyId));

    public void UpdateBilling(string companyId, string subscriptionId, string status, string customerId) =>
        Execute(@"update companies set stripe_subscription_id = @sub, stripe_customer_id = @customer, subscription_status = @status,
                  updated_at = @now where id = @id",
            ("@sub", subscriptionId), ("@customer", customerId), ("@status", status), ("@now", Now()), ("@id", companyId));

    public object Snapshot(string companyId)
    {
        var company = CompanyById(companyId);
        var devices = QueryDevices("select * from devices where company_id = @v order by created_at", companyId).Select(d => new
        {
            d.Id, d.PairCode, d.Phone, d.DriverName, d.Vehicle, d.VehicleType, d.MaxSpeedKmh, d.Color, d.Active, d.AuthToken,
            d.BrowserDeviceId, d.PairedAt, d.CreatedAt, d.UpdatedAt, d.LastSeen, d.LastLocationAt,
            effectiveStatus = string.IsNullOrEmpty(d.BrowserDeviceId) ? "unpaired"
                : d.LastSeen > DateTime.UtcNow.AddMinutes(-2) ? "online" : "offline"
        }).ToList();
        // vehicles is the active subset of the same device list.
        return new { ok = true, company, devices, vehicles = devices.Where(d => d.Active).ToList() };
    }

    public string AddDevice(string companyId, string? phone, string? driverName, string? vehicle, string? vehicleType, int maxSpeedKmh)
    {
        var company = CompanyById(companyId)
            ?? throw new InvalidOperationException("Company not found.");
        // count(*) comes back as Int64, hence the long cast.
        var activeCount = (long)Scalar("select count(*) from devices where company_id = @v and active = 1", companyId)!;
        // Any status other than "active" blocks adding, with the same message as a full plan. New
        // companies get vehicle_limit 1, so with one active device the count 1 >= 1 and the next
        // add throws.
        if (company.SubscriptionStatus != "active" || activeCount >= company.VehicleLimit)
            throw new InvalidOperationException($"You have reached the vehicle limit of the {company.Plan} plan.");
        var id = Guid.NewGuid().ToString();
        Execute(@"insert into devices (id, company_id, pair_code, phone, driver_name, vehicle, vehicle_type, max_speed_kmh, color, active, auth_token, created_at)
                  values (@id, @company, @pair, @phone, @driver, @vehicle, @type, @speed, '', 1, '', @now)",
            ("@id", id), ("@company", companyId), ("@pair", NewUniqueCode("devices", "pair_code")),
            ("@phone", (phone ?? "").Trim()), ("@driver", (driverName ?? "").Trim()), ("@vehicle", (vehicle ?? "").Trim()),
            ("@type", (vehicleType ?? "").Trim()), ("@speed", maxSpeedKmh), ("@now", Now()));
        return id;
    }

    public bool UpdateDevice(string companyId, string? id, string? phone, string? driverName, string? vehicle, string? vehicleType, int maxSpeedKmh) =>
        Execute(@"update devices set phone = @phone, driver_name = @driver, vehicle = @vehicle, vehicle_type = @type,
                  max_speed_kmh = @speed, updated_at = @now where id = @id and company_id = @company",
            ("@phone", (phone ?? "").Trim()), ("@driver", (driverName ?? "").Trim()), ("@vehicle", (vehicle ?? "").Trim()),
            ("@type", (vehicleType ?? "").Trim()), ("@speed", maxSpeedKmh), ("@now", Now()), ("@id", id), ("@company", companyId)) == 1;

    public bool DeleteDevice(string companyId, string? id) =>
        Execute("delete from devices where id = @id and company_id = @company", ("@id", id), ("@company", companyId)) == 1;

    public PairResult Pair(string? phone, string? pairCode, string? companyCode, string? browserDeviceId)
    {
        var company = FindCompanyByCode(companyCode ?? "");
        if (company == null) return new PairResult(false, "Wrong company code.");
        // Pair codes are looked up within the company found by its code, not globally.
        var device = QueryDevices("select * from devices where company_id = @v and pair_code = @c", company.Id, (pairCode ?? "").Trim()).FirstOrDefault();
        if (device == null) return new PairResult(false, "Pairing code not found.");
        if (!device.Active) return new PairResult(false, "Vehicle paused by the plan limit.");
        // The phone is checked only when one was registered. A device added without a phone pairs
        // from any phone.
        if (!string.IsNullOrWhiteSpace(device.Phone) && device.Phone != (phone ?? "").Trim())
            return new PairResult(false, "The phone does not match the registered one.");
        device.BrowserDeviceId = (browserDeviceId ?? "").Trim();
        device.PairedAt = DateTime.UtcNow;
        Execute("update devices set browser_device_id = @browser, paired_at = @now where id = @id",
            ("@browser", device.BrowserDeviceId), ("@now", Stamp(device.PairedAt)), ("@id", device.Id));
        return new PairResult(true, "", company.Id, company.Name, device);
    }

    public bool Heartbeat(string? browserDeviceId, string companyId) =>
        !string.IsNullOrWhiteSpace(browserDeviceId) &&
        Execute("update devices set last_seen = @now where browser_device_id = @browser and company_id = @company and active = 1",
            ("@now", Now()), ("@browser", browserDeviceId.Trim()), ("@company", companyId)) > 0;

    public Device? GetDeviceByBrowser(string? browserDeviceId) =>
        QueryDevices("select * from devices where browser_device_id = @v", (browserDeviceId ?? "").Trim()).FirstOrDefault();

    public string? FindUserByEmail(string email) =>
        Scalar("select id from users where email = @v", email.Trim().ToLowerInvariant()) as string;

    public string CreateUser(string email, string password, string companyId)
    {
        var id = Guid.NewGuid().ToString();
        var salt = RandomNumberGenerator.GetBytes(16);
        Execute(@"insert into users (id, email, password_salt, password_hash, approved, company_id, created_at)
                  values (@id, @email, @salt, @hash, 1, @company, @now)",
            ("@id", id), ("@email", email.Trim().ToLowerInvariant()), ("@salt", Convert.ToBase64String(salt)),
            ("@hash", HashPassword(password, salt)), ("@company", companyId), ("@now", Now()));
        return id;
    }

    public void ResetUserPassword(string email, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        if (Execute("update users set password_salt = @salt, password_hash = @hash where email = @email",
                ("@salt", Convert.ToBase64String(salt)), ("@hash", HashPassword(password, salt)), ("@email", email.Trim().ToLowerInvariant())) == 0)
            throw new InvalidOperationException("No user with that email.");
    }

    public (bool ok, string error) Login(string email, string password)
    {
        using var conn = Open();
        using var cmd = Command(conn, "select password_salt, password_hash from users where email = @email", ("@email", email.Trim().ToLowerInvariant()));
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return (false, "No user with that email.");
        var expected = Convert.FromBase64String(reader.GetString(1));
        var actual = Convert.FromBase64String(HashPassword(password, Convert.FromBase64String(reader.GetString(0))));
        // The comparison takes the same time wherever the hashes differ.
        return CryptographicOperations.FixedTimeEquals(expected, actual) ? (true, "") : (false, "Wrong password.");
    }

    public (bool ok, string error) RequestLoginCode(string email)
    {
        var host = Environment.GetEnvironmentVariable("SMTP_HOST");
        if (string.IsNullOrWhiteSpace(host)) throw new InvalidOperationException("Email is not configured yet.");
        email = email.Trim().ToLowerInvariant();
        // An unknown email gets the same (true, "") as a known one and no code is stored or sent.
        if (CompanyIdForEmail(email) == null) return (true, "");
        // The code is valid for 15 minutes from now.
        var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        Execute("insert into login_codes (email, code, expires_at) values (@email, @code, @expires)",
            ("@email", email), ("@code", code), ("@expires", Stamp(DateTime.UtcNow.AddMinutes(15))));
        // Falls back to port 25 when SMTP_PORT is missing or not a number.
        var port = int.TryParse(Environment.GetEnvironmentVariable("SMTP_PORT"), out var parsed) ? parsed : 25;
        using var smtp = new SmtpClient(host, port);
        smtp.Send(Environment.GetEnvironmentVariable("SMTP_FROM") ?? "no-reply@localhost", email,
            "Your login code", $"Your login code is {code}. It is valid for 15 minutes.");
        return (true, "");
    }

    public (bool ok, string error, Company? company, string token) VerifyLoginCode(string email, string code)
    {
        email = email.Trim().ToLowerInvariant();
        // Deleting the matching row both checks and consumes the code, so it works once only.
        // Other unexpired codes for the same email stay valid. expires_at and @now are both
        // "o"-format UTC strings of equal width, so text comparison orders them by time.
        if (Execute("delete from login_codes where email = @email and code = @code and expires_at > @now",
                ("@email", email), ("@code", code), ("@now", Now())) == 0)
            return (false, "Invalid or expired code.", null, "");
        // If neither lookup finds a company, the session is stored with an empty company id and
        // the returned company is null.
        var companyId = CompanyIdForEmail(email) ?? "";
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Execute("insert into sessions (token, company_id, created_at) values (@token, @company, @now)",
            ("@token", token), ("@company", companyId), ("@now", Now()));
        return (true, "", CompanyById(companyId), token);
    }

    private Company? CompanyById(string companyId) => QueryCompany("select * from companies where id = @v", companyId);

    private string? CompanyIdForEmail(string email) =>
        Scalar("select company_id from users where email = @v union all select id from companies where lower(email) = @v limit 1", email) as string;

    private string InsertCompany(string name, string email, string plan, string code)
    {
        var id = Guid.NewGuid().ToString();
        Execute(@"insert into companies (id, name, email, plan, subscription_status, vehicle_limit, connection_code, created_at)
                  values (@id, @name, @email, @plan, 'active', 1, @code, @now)",
            ("@id", id), ("@name", name.Trim()), ("@email", email.Trim()), ("@plan", plan.Trim()), ("@code", code), ("@now", Now()));
        return id;
    }

    // Table and column are fixed names from this class, never input.
    private string NewUniqueCode(string table, string column)
    {
        while (true)
        {
            var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            // SQLite returns count(*) as a boxed long, so only 0L matches here. Codes are drawn
            // from 100000 to 999999, which keeps them six digits, and the loop redraws until no
            // row in that table holds the code.
            if (Scalar($"select count(*) from {table} where {column} = @v", code) is 0L) return code;
        }
    }

    private static string HashPassword(string password, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));

    private static string Now() => Stamp(DateTime.UtcNow)!;

    /// <summary>
    /// The "o" format round-trips through ReadDate, which uses RoundtripKind and gives back UTC
    /// values.
    /// </summary>
    private static string? Stamp(DateTime? value) => value?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    private static DateTime? ReadDate(SqliteDataReader reader, string column) =>
        reader[column] is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : null;

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(connectionString);
        conn.Open();
        return conn;
    }

    private static SqliteCommand Command(SqliteConnection conn, string sql, params (string name, object? value)[] parameters)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // null is sent as DBNull so the column stores SQL NULL.
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private int Execute(string sql, params (string name, object? value)[] parameters)
    {
        using var conn = Open();
        using var cmd = Command(conn, sql, parameters);
        return cmd.ExecuteNonQuery();
    }

    private object? Scalar(string sql, string value)
    {
        using var conn = Open();
        using var cmd = Command(conn, sql, ("@v", value));
        // ExecuteScalar yields null when no row matches, so the "as string" callers get null.
        return cmd.ExecuteScalar();
    }

    private Company? QueryCompany(string sql, string value)
    {
        using var conn = Open();
        using var cmd = Command(conn, sql, ("@v", value));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new Company
        {
            Id = (string)r["id"], Name = (string)r["name"], Email = (string)r["email"], Plan = (string)r["plan"],
            SubscriptionStatus = (string)r["subscription_status"], VehicleLimit = Convert.ToInt32(r["vehicle_limit"]),
            StripeCustomerId = (string)r["stripe_customer_id"], StripeSubscriptionId = (string)r["stripe_subscription_id"],
            ConnectionCode = (string)r["connection_code"], CreatedAt = ReadDate(r, "created_at")!.Value, UpdatedAt = ReadDate(r, "updated_at")
        };
    }

    private List<Device> QueryDevices(string sql, string value, string? pairCode = null)
    {
        using var conn = Open();
        // @c is bound even for queries that never use it, and binds NULL when no pair code is
        // given.
        using var cmd = Command(conn, sql, ("@v", value), ("@c", pairCode));
        using var r = cmd.ExecuteReader();
        var devices = new List<Device>();
        while (r.Read())
        {
            devices.Add(new Device
            {
                Id = (string)r["id"], PairCode = (string)r["pair_code"], Phone = (string)r["phone"], DriverName = (string)r["driver_name"],
                Vehicle = (string)r["vehicle"], VehicleType = (string)r["vehicle_type"], MaxSpeedKmh = Convert.ToInt32(r["max_speed_kmh"]),
                Color = (string)r["color"], Active = Convert.ToInt64(r["active"]) == 1, AuthToken = (string)r["auth_token"],
                BrowserDeviceId = r["browser_device_id"] as string, PairedAt = ReadDate(r, "paired_at"), CreatedAt = ReadDate(r, "created_at")!.Value,
                UpdatedAt = ReadDate(r, "updated_at"), LastSeen = ReadDate(r, "last_seen"), LastLocationAt = ReadDate(r, "last_location_at")
            });
        }
        return devices;
    }
}
