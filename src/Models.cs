record AuthRequestInput(string? Email);
record AuthVerifyInput(string? Email, string? Code);
record CompanyInput(string? Name = null, string? Email = null, string? Plan = null);
record RotateCodeInput(string? CompanyId = null);
record DeviceInput(string? Phone = null, string? DriverName = null, string? Vehicle = null, string? VehicleType = null, int MaxSpeedKmh = 80);
record DeviceUpdate(string? Id = null, string? Phone = null, string? DriverName = null, string? Vehicle = null, string? VehicleType = null, int MaxSpeedKmh = 80);
record DeviceDelete(string? Id = null);
record CompanyUpdate(string? Name = null, string? Email = null);
record PlanUpdate(string? Plan = null);
record PairInput(string? Phone = null, string? PairCode = null, string? CompanyCode = null, string? BrowserDeviceId = null);
record HeartbeatInput(string? BrowserDeviceId = null);

sealed class Device
{
    public string Id { get; set; } = "";
    public string PairCode { get; set; } = "";
    public string Phone { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public string VehicleType { get; set; } = "van";
    public int MaxSpeedKmh { get; set; } = 80;
    public string Color { get; set; } = "";
    public bool Active { get; set; } = true;
    public string AuthToken { get; set; } = "";
    public string? BrowserDeviceId { get; set; }
    public DateTime? PairedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? LastSeen { get; set; }
    public DateTime? LastLocationAt { get; set; }
}

sealed class Company
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Plan { get; set; } = "free";
    public string SubscriptionStatus { get; set; } = "active";
    public int VehicleLimit { get; set; } = 1;
    public string StripeCustomerId { get; set; } = "";
    public string StripeSubscriptionId { get; set; } = "";
    public string ConnectionCode { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
