// Stand-in for the host program's library: the smaller ModuleShared namespaces (Authentication,
// Network.HTTP, PluginFeatures, Auditing).
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ModuleShared.Authentication
{
    public interface IWebSession
    {
        string Username { get; }
        string SessionID { get; }
        Guid UserId { get; }
        string Source { get; }
        bool HasPermission(Enum permission);
    }

    public interface IInstanceAuthInfoProvider { }

    public interface IPermissionNodesProvider
    {
        event EventHandler<EventArgs> NodeCacheInvalidated;
    }
}

namespace ModuleShared.Network.HTTP
{
    public static class HTTPCommon
    {
        public const string HEADER_SIGNATURE = "X-Signature";
        public const string HEADER_TIMESTAMP = "X-Timestamp";
        public const string HEADER_NONCE = "X-Nonce";
        public const string MimeJSON = "application/json";

        /// <summary>The key the host keeps for signing its outgoing requests.</summary>
        public static readonly byte[] SigningKey = RandomNumberGenerator.GetBytes(32);

        /// <summary>HMAC-SHA256, under the host's key, of "timestamp.nonce.body", as lower-case hex; the nonce is random.</summary>
        public static string CreateSecureRequestSignature(this object source, string body, string timestamp, int keyIndex, out string nonce)
        {
            nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            return Convert.ToHexString(HMACSHA256.HashData(SigningKey, Encoding.UTF8.GetBytes($"{timestamp}.{nonce}.{body}"))).ToLowerInvariant();
        }
    }
}

namespace ModuleShared.PluginFeatures
{
    public class UpdateAvailableEventArgs : EventArgs
    {
        public Version Version { get; set; }
    }

    public interface IAMPUpdateHandler
    {
        event EventHandler<UpdateAvailableEventArgs> NewVersionAvailable;
    }

    /// <summary>The stand-in host has no update source, so it never announces a version.</summary>
    public class UpdateHandler : IAMPUpdateHandler
    {
        public event EventHandler<UpdateAvailableEventArgs> NewVersionAvailable;
    }
}

namespace ModuleShared.Auditing
{
    /// <summary>Usage counters: Increment adds one to the selected int field of the settings and saves them.</summary>
    public class UsageCounters
    {
        public void Increment<T>(T config, Expression<Func<T, int>> selector, string area) where T : SettingStore
        {
            var member = (MemberExpression)selector.Body;
            var owner = Expression.Lambda<Func<T, object>>(Expression.Convert(member.Expression!, typeof(object)), selector.Parameters).Compile()(config);
            lock (config)
            {
                if (member.Member is FieldInfo field)
                    field.SetValue(owner, (int)field.GetValue(owner)! + 1);
                else if (member.Member is PropertyInfo property)
                    property.SetValue(owner, (int)property.GetValue(owner)! + 1);
                config.Save();
            }
        }
    }
}
