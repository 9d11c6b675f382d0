// Stand-in for the VPN service's backend, for local runs and tests; not the real service.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using BeldaRo.Common.Client;
using Microsoft.IdentityModel.Tokens;

namespace BackendServer;

/// <summary>A user; its fields change only under the store's lock.</summary>
public class Account
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; }
    public string Email { get; set; }
    public int PlanId { get; set; }
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}

/// <summary>The caller of an authorized request: its user and the device its token was made for.</summary>
public record Session(Account User, string DeviceId);

public class CountrySetting
{
    public string Name { get; set; }
    public string IsoCode { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}

/// <summary>
/// All state of one app, in memory: users by id and by device, the key that signs tokens and
/// verification hashes, and the server tokens handed out for the VPN peer.
/// </summary>
public class Store
{
    static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10), ServerTokenLifetime = TimeSpan.FromMinutes(10);

    readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    readonly JwtSecurityTokenHandler _jwt = new();
    readonly TokenValidationParameters _validation;
    readonly object _lock = new();
    readonly Dictionary<string, Account> _accounts = new(), _devices = new();
    readonly ConcurrentDictionary<string, (string UserId, DateTimeOffset Expires)> _serverTokens = new();
    readonly int _trialMinutes, _trialPlanId, _tokenMinutes;

    public Store(IConfiguration config)
    {
        MinApiVersion = config.GetValue("MinApiVersion", 1);
        _trialMinutes = config.GetValue("TrialMinutes", 3 * 24 * 60);
        _trialPlanId = config.GetValue("TrialPlanId", 1);
        _tokenMinutes = config.GetValue("TokenLifetimeMinutes", 1440);
        Plans = config.GetSection("Plans").Get<List<Plan>>() ?? [];
        Periods = config.GetSection("PlanPeriods").Get<List<PlanPeriod>>() ?? [];
        Countries = config.GetSection("Countries").Get<List<CountrySetting>>() ?? [];
        VpnAddress = config.GetValue("Vpn:Address", "127.0.0.1");
        VpnPort = config.GetValue("Vpn:Port", 5443);
        DnsServers = config.GetSection("Vpn:DnsServers").Get<string[]>() ?? [];
        _validation = new TokenValidationParameters
        {
            ValidateIssuer = false, ValidateAudience = false, ValidateLifetime = true, RequireExpirationTime = true,
            ValidateIssuerSigningKey = true, IssuerSigningKey = new SymmetricSecurityKey(_key),
            ValidAlgorithms = [SecurityAlgorithms.HmacSha256], ClockSkew = TimeSpan.Zero,
        };
    }

    public int MinApiVersion { get; }
    public List<Plan> Plans { get; }
    public List<PlanPeriod> Periods { get; }
    public List<CountrySetting> Countries { get; }
    public string VpnAddress { get; }
    public int VpnPort { get; }
    public string[] DnsServers { get; }

    /// <summary>Finds or creates the user of a device; a new user starts a trial now.</summary>
    public CreateUserResponse SignIn(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return new CreateUserResponse { Error = "DeviceId is required" };
        Account a;
        lock (_lock)
        {
            if (!_devices.TryGetValue(deviceId, out a))
            {
                var now = DateTimeOffset.UtcNow;
                a = new Account { PlanId = _trialPlanId, StartsAt = now, ExpiresAt = now.AddMinutes(_trialMinutes) };
                _accounts[a.Id] = _devices[deviceId] = a;
            }
        }
        return new CreateUserResponse { Success = true, User = new User { Jwt = Jwt(a.Id, deviceId) } };
    }

    /// <summary>The session of a "Bearer" header, or null when the token is missing, malformed, badly signed or expired.</summary>
    public Session Authenticate(string header)
    {
        if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            _jwt.ValidateToken(header[7..].Trim(), _validation, out var token);
            var jwt = (JwtSecurityToken)token;
            lock (_lock) return _accounts.TryGetValue(jwt.Subject ?? "", out var a) ? new Session(a, jwt.Claims.FirstOrDefault(c => c.Type == "did")?.Value) : null;
        }
        catch (Exception) { return null; }
    }

    public UserInfo Info(Account a)
    {
        lock (_lock) return new UserInfo { Name = a.Name, Email = a.Email, PlanId = a.PlanId, StartsAt = a.StartsAt, ExpiresAt = a.ExpiresAt };
    }

    /// <summary>Writes a new code to the console in place of mail; the hash carries its expiry.</summary>
    public SendVerificationCodeResponse SendCode(string email)
    {
        if (!ValidEmail(email)) return new SendVerificationCodeResponse { Error = "A valid email is required" };
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        var expiry = DateTimeOffset.UtcNow.Add(CodeLifetime).ToUnixTimeSeconds();
        Console.WriteLine($"Verification code for {email}: {code}");
        return new SendVerificationCodeResponse { Success = true, Result = $"{expiry}.{Mac(email, code, expiry)}" };
    }

    /// <summary>
    /// Checks code and hash. The device joins the user that already owns the email; otherwise the
    /// caller's user takes the email and name.
    /// </summary>
    public VerifyEmailCodeResponse VerifyCode(Session s, VerifyEmailCodeBody b)
    {
        var parts = (b.Hash ?? "").Split('.');
        if (!ValidEmail(b.Email) || string.IsNullOrWhiteSpace(b.Code) || parts.Length != 2 || !long.TryParse(parts[0], out var expiry)
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(parts[1]), Encoding.ASCII.GetBytes(Mac(b.Email, b.Code.Trim(), expiry))))
            return new VerifyEmailCodeResponse { Error = "Wrong verification code" };
        if (expiry <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return new VerifyEmailCodeResponse { Error = "The verification code has expired" };
        var email = b.Email.ToLowerInvariant();
        Account a;
        lock (_lock)
        {
            a = _accounts.Values.FirstOrDefault(x => x.Email == email);
            if (a == null)
            {
                a = s.User;
                a.Email = email;
                a.Name = b.Name ?? a.Name;
            }
            else if (s.DeviceId != null) _devices[s.DeviceId] = a;
        }
        return new VerifyEmailCodeResponse { Success = true, Newjwt = Jwt(a.Id, s.DeviceId) };
    }

    /// <summary>A server in the country (the first one when isoCode is null) with a new token for the VPN peer.</summary>
    public (Server Server, string Error, string ErrorCode) Connect(Account a, string isoCode)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_lock) if (a.ExpiresAt <= now) return (null, "Subscription expired", "sub-expired");
        var c = Countries.FirstOrDefault(x => isoCode == null || string.Equals(x.IsoCode, isoCode, StringComparison.OrdinalIgnoreCase));
        if (c == null) return (null, "Unknown country", null);
        foreach (var t in _serverTokens) if (t.Value.Expires <= now) _serverTokens.TryRemove(t.Key, out _);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _serverTokens[token] = (a.Id, now + ServerTokenLifetime);
        return (new Server
        {
            Ip = VpnAddress, Port = VpnPort, ServerToken = token, CountryName = c.Name,
            Location = new Location { Latitude = c.Latitude, Longitude = c.Longitude },
        }, null, null);
    }

    public bool CheckServerToken(string token) => _serverTokens.TryGetValue(token, out var t) && t.Expires > DateTimeOffset.UtcNow;

    public bool IsPeriodOf(int planId, int periodId) => Plans.Any(p => p.Id == planId) && Periods.Any(p => p.Id == periodId && p.PlanId == planId);

    string Jwt(string userId, string deviceId) => _jwt.WriteToken(new JwtSecurityToken(
        claims: [new Claim("sub", userId), new Claim("did", deviceId)],
        expires: DateTime.UtcNow.AddMinutes(_tokenMinutes),
        signingCredentials: new SigningCredentials(_validation.IssuerSigningKey, SecurityAlgorithms.HmacSha256)));

    string Mac(string email, string code, long expiry) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes($"{email.ToLowerInvariant()}|{code}|{expiry}")));

    static bool ValidEmail(string email) => MailAddress.TryCreate(email, out var m) && m.Address == email;
}
