// Stand-in for the host program's library (ModuleShared): licence, sign-in, users and tokens.
// The licence server stand-in always refuses: HasFeature is false and commercial usage is not allowed.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ModuleShared.Authentication;

namespace ModuleShared;

public interface ITokenRequester
{
    Task<string> RequestTokenAsync(string description, bool longLived, string source, string caller, bool system, Guid instanceId);
}

public interface IAMPInstanceInfo
{
    Guid InstanceId { get; }
    int Port { get; }
    Version AMPVersion { get; }
    bool AnalyticsEnabled { get; }
    bool CommercialUsageAllowed { get; }
    bool CommercialUsageBypass { get; }
    AMPReleaseStreams ReleaseStream { get; }
    bool HasFeature(LicenceFeatures feature);
    Task<ActionResult> DoesUserExist(string username);
    Task<ActionResult> CreateLocalUser(string username, string password, string email);
    Task<(bool, ActionResult)> PrepareLocalUser(string username);
    Task DeleteInstanceUser(string username);
}

public interface IAuthenticationProvider
{
    Task<UserInfo> GetUserInfo(string username);
    Task<ActionResult> UpdateRolePermission(Guid roleId, string node, bool enabled, bool inherit = false);
    Task<ActionResult<Guid>> CreateUser(string username, string password);
    Task<ActionResult> UpdateUser(string username, string email, bool disabled, bool passwordExpires, bool cannotChangePassword, bool mustChangePassword);
    Task<ActionResult> SetUserInstance(Guid userId, Guid instanceId);
    Task<ActionResult> CloneRolePermissions(Guid roleId, Guid userId);
    Task<ActionResult> AddMember(Guid roleId, Guid userId);
    Task<ActionResult> DeleteInstanceUsers(Guid instanceId);
}

public class UserInfo
{
    public Guid ID { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Email { get; set; }
    public Guid? Instance { get; set; }
    public IEnumerable<Guid> Roles { get; set; } = [];
    public HashSet<string> Permissions { get; } = [];
}

public static class AmpSession
{
    private static readonly AsyncLocal<IWebSession> current = new();
    public static IWebSession Current { get => current.Value; set => current.Value = value; }
}

/// <summary>The single local administrator's session: every permission is held.</summary>
public class AdminSession(string sessionId, string source) : IWebSession
{
    public string Username => "admin";
    public string SessionID { get; } = sessionId;
    public Guid UserId { get; } = Guid.Empty;
    public string Source { get; } = source;
    public bool HasPermission(Enum permission) => true;
}

/// <summary>Users and roles kept in memory.</summary>
public class AuthenticationProvider : IAuthenticationProvider, ITokenRequester
{
    public ConcurrentDictionary<string, UserInfo> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, Guid> Tokens { get; } = new();

    public Task<UserInfo> GetUserInfo(string username) => Task.FromResult(username != null && Users.TryGetValue(username, out var user) ? user : null);

    public Task<ActionResult<Guid>> CreateUser(string username, string password)
    {
        var user = new UserInfo { ID = Guid.NewGuid(), Username = username, Password = password };
        return Task.FromResult(Users.TryAdd(username, user) ? ActionResult<Guid>.Success(user.ID) : ActionResult<Guid>.FailureReason($"User {username} already exists."));
    }

    public Task<ActionResult> UpdateUser(string username, string email, bool disabled, bool passwordExpires, bool cannotChangePassword, bool mustChangePassword)
        => WithUser(Users.GetValueOrDefault(username ?? ""), u => u.Email = email);

    public Task<ActionResult> UpdateRolePermission(Guid roleId, string node, bool enabled, bool inherit = false)
        => WithUser(ById(roleId), u => { if (enabled) u.Permissions.Add(node); else u.Permissions.Remove(node); });

    public Task<ActionResult> SetUserInstance(Guid userId, Guid instanceId) => WithUser(ById(userId), u => u.Instance = instanceId);

    public Task<ActionResult> CloneRolePermissions(Guid roleId, Guid userId)
        => WithUser(ById(userId), u => u.Permissions.UnionWith(ById(roleId)?.Permissions ?? []));

    public Task<ActionResult> AddMember(Guid roleId, Guid userId) => WithUser(ById(userId), u => u.Roles = u.Roles.Append(roleId).ToList());

    public Task<ActionResult> DeleteInstanceUsers(Guid instanceId)
    {
        foreach (var user in Users.Values.Where(u => u.Instance == instanceId))
            Users.TryRemove(user.Username, out _);
        return Task.FromResult(ActionResult.Success);
    }

    public Task<string> RequestTokenAsync(string description, bool longLived, string source, string caller, bool system, Guid instanceId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Tokens[token] = instanceId;
        return Task.FromResult(token);
    }

    private UserInfo ById(Guid id) => Users.Values.FirstOrDefault(u => u.ID == id);

    private static Task<ActionResult> WithUser(UserInfo user, Action<UserInfo> change)
    {
        if (user == null)
            return Task.FromResult(ActionResult.FailureReason("No such user."));
        change(user);
        return Task.FromResult(ActionResult.Success);
    }
}

/// <summary>This host's identity and licence. The licence refuses every feature.</summary>
public class AMPInstanceInfo(Guid instanceId, int port, Version version, AuthenticationProvider auth) : IAMPInstanceInfo
{
    public Guid InstanceId { get; } = instanceId;
    public int Port { get; } = port;
    public Version AMPVersion { get; } = version;
    public bool AnalyticsEnabled => false;
    public bool CommercialUsageAllowed => false;
    public bool CommercialUsageBypass => false;
    public AMPReleaseStreams ReleaseStream => AMPReleaseStreams.StableRelease;

    public bool HasFeature(LicenceFeatures feature) => false;

    public async Task<ActionResult> DoesUserExist(string username)
        => await auth.GetUserInfo(username) != null ? ActionResult.Success : ActionResult.FailureReason($"No such user {username}.");

    public async Task<ActionResult> CreateLocalUser(string username, string password, string email)
    {
        var created = await auth.CreateUser(username, password);
        return created.Status ? await auth.UpdateUser(username, email, false, false, false, false) : created;
    }

    public async Task<(bool, ActionResult)> PrepareLocalUser(string username)
    {
        var exists = await DoesUserExist(username);
        return (exists.Status, exists);
    }

    public Task DeleteInstanceUser(string username) => Task.FromResult(auth.Users.TryRemove(username, out _));
}
