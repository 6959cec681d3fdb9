// Stand-in for the UC client's common library (UC.Common and its small namespaces): profiles, locks, extensions, logging.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Device;
using UC.Common.OAuth;

namespace UC.Common
{
    public enum CallDirection { Unknown, Incoming, Outgoing }
    public enum Availability { Offline, InAMeeting }

    public static class UcEnvironment
    {
        public static bool NoUi { get; set; }
    }

    public class LoginCredentials : ICloneable
    {
        public string Username { get; set; }
        public string Server { get; set; }
        public AccessToken AccessToken { get; set; }

        public object Clone() => MemberwiseClone();
    }

    public class UserProfile
    {
        public string UserId { get; set; }
        public string Department { get; set; }
        public string InternalTel { get; set; }
        public string ExternalTel { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
    }

    public class DeviceProfile
    {
        public DeviceProfile(string id) { Id = id; }

        public string Id { get; }
        public AccessToken AccessToken { get; set; }
        public DeviceType DeviceType { get; set; }
        public DeviceClass DeviceClass { get; set; }
        public string Server { get; set; }
        public DialingEndpointInfo[] DialingEndpoints { get; set; }
        public string PlatformVersion { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string Extension { get; set; }

        /// <summary>The host adds its audio settings here; the stand-in has none.</summary>
        public DeviceProfile WithAudioInfo() => this;

        /// <summary>The host adds its network settings here; the stand-in has none.</summary>
        public DeviceProfile WithNetworkInfo() => this;
    }

    public interface ICredentialsProvider
    {
        string Id { get; }
        Task<LoginCredentials> ProvideCredentials(LoginCredentials creds, string providerId, bool auto);
    }

    public interface IProfileProvider
    {
        Task<UserProfile> GetUserProfile(LoginCredentials credentials);
        Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials);
        Task ChangePassword(LoginCredentials creds, string oldPassword, string newPassword);
    }
}

namespace UC.Common.Misc
{
    public class Bundle
    {
        private readonly ConcurrentDictionary<string, object> _values;

        public Bundle(Dictionary<string, object> values) { _values = new ConcurrentDictionary<string, object>(values); }

        public IReadOnlyDictionary<string, object> Values => _values;

        public void UpdateFrom(Bundle other)
        {
            foreach (var kv in other._values) _values[kv.Key] = kv.Value;
        }
    }
}

namespace UC.Common.Core
{
    /// <summary>Holds one object: readers run together on the current object, updates run one at a time.</summary>
    public class AsyncLocked<T> where T : class
    {
        private readonly SemaphoreSlim _update = new SemaphoreSlim(1, 1);
        private T _value;

        public Task<TR> ReaderLockForResult<TR>(Func<T, Task<TR>> reader) => reader(_value);

        public Task ReaderLock(Func<T, Task> reader, bool skipIfNull) =>
            skipIfNull && _value == null ? Task.CompletedTask : reader(_value);

        public Task UpdateObject(Func<T, Task<T>> update) =>
            UpdateObjectForResult(async o => Tuple.Create(true, await update(o)), (o, e) => Task.FromResult(o));

        public async Task<TR> UpdateObjectForResult<TR>(Func<T, Task<Tuple<TR, T>>> update, Func<T, Exception, Task<T>> onError)
        {
            await _update.WaitAsync();
            try
            {
                var result = await update(_value);
                _value = result.Item2;
                return result.Item1;
            }
            catch (Exception e)
            {
                _value = await onError(_value, e);
                throw;
            }
            finally
            {
                _update.Release();
            }
        }
    }

    /// <summary>An async lock for each key.</summary>
    public class AsyncDuplicateLock
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public async Task<IDisposable> LockAsync(string key)
        {
            var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync();
            return new Releaser(semaphore);
        }

        private class Releaser : IDisposable
        {
            private SemaphoreSlim _semaphore;
            public Releaser(SemaphoreSlim semaphore) { _semaphore = semaphore; }
            public void Dispose() => Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
}

namespace UC.Common.Exceptions
{
    /// <summary>Asks the host to place the call through the URI's own app, when it has no UI to do it.</summary>
    public class MakeCallThroughUiException : Exception
    {
        public MakeCallThroughUiException(string uri) : base("Make the call through " + uri) { Uri = uri; }

        public string Uri { get; }
    }
}

namespace UC.Common.Extensions
{
    public static class ObjectExtensions
    {
        public static T Cast<T>(this object o) where T : class => o as T;

        public static TR IfNull<T, TR>(this T o, Func<TR> ifNull, Func<T, TR> notNull) where T : class =>
            o == null ? ifNull() : notNull(o);

        public static IEnumerable<T> ToEnumerableWithNullCheck<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static string FormatWith(this string format, params object[] args) => string.Format(format, args);

        public static bool ToSafe(this string s, bool defaultValue) => bool.TryParse(s, out var b) ? b : defaultValue;
    }
}

namespace UC.Common.Graphics
{
    public class RawImage
    {
        public RawImage(byte[] bytes) { Bytes = bytes; }

        public byte[] Bytes { get; }
    }
}

namespace UC.Common.Logging
{
    public enum DataDirection { Read, RequestOutbound, ResponseInbound }

    public static class Logger
    {
        public static void Error(string message) => Console.Error.WriteLine("ERROR " + message);
    }

    /// <summary>The host's protocol log: one file, never the console.</summary>
    public static class DataLogger
    {
        public static string FilePath { get; set; } = Path.Combine(Path.GetTempPath(), "uc-data.log");

        public static void Log(string source, DataDirection direction, string text)
        {
            lock (typeof(DataLogger))
                File.AppendAllText(FilePath, $"{DateTime.UtcNow:O} {source} {direction} {text}{Environment.NewLine}");
        }
    }
}
