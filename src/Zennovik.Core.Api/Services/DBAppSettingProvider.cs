/*
 * Keeps application settings from the AppSettings table in memory as raw strings and as
 * deserialized objects, writing changes through to the database. The constructor loads every row
 * up front, and ReLoadAsync can later replace the whole string cache and empty the object cache.
 * Reads come from the caches unless a refresh is forced, in which case the row is queried
 * directly. Every write goes through Set, which inserts or updates the row, refreshes the string
 * cache and drops the cached object so that the next GetValue deserializes again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Zennovik.Core.Business.DataAccess;
using Zennovik.Core.Common;
using Zennovik.Core.Domain;
using Zennovik.Core.Domain.Entities.Common;

namespace Zennovik.Core.Api.Services
{
    public class DBAppSettingProvider : IAppSettingProvider
    {
        /// <summary>
        /// Raw values by key; ReLoadAsync replaces the whole dictionary rather than merging into
        /// it.
        /// </summary>
        private Dictionary<string, string> _cache = new Dictionary<string, string>();
        /// <summary>
        /// Deserialized results of GetValue by key, each stored under whatever T was first
        /// requested for that key.
        /// </summary>
        private Dictionary<string, object> _objectCache = new Dictionary<string, object>();
        /// <summary>
        /// Held only by ReLoadAsync; reads and writes elsewhere do not take it.
        /// </summary>
        private readonly SemaphoreSlim _cacheLock = new SemaphoreSlim(1, 1);
        private readonly IServiceScopeFactory _serviceScopeFactory;

        public string this[string key]
        {
            get
            {
                _cache.TryGetValue(key, out var value);
                return value;
            }
            set
            {
                _cache[key] = value;
                // The row is fetched only to carry its Descriptions and Type into Set; without it
                // they would be overwritten with null, as happens for a new key.
                var setting = Get(key);
                if (setting is null)
                {
                    SetValue(key, value);
                    return;
                }
                setting.Value = value;
                SetValue(setting);
            }
        }
        /// <summary>
        /// Blocks until the first load completes, so lookups work as soon as construction returns.
        /// </summary>
        public DBAppSettingProvider(IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
            // sync reload
            ReLoadAsync().Wait();
        }
        public async Task ReLoadAsync()
        {
            await _cacheLock.WaitAsync();
            try
            {
                using (var scope = _serviceScopeFactory.CreateScope())
                using (var context = scope.ServiceProvider.GetService<BaseDbContext>())
                {
                    // Each setting becomes one entry of Key to Value; duplicate keys in the table
                    // make ToDictionaryAsync throw.
                    _cache = await context.AppSettings.ToDictionaryAsync(
                    e => e.Key,
                    e => e.Value);
                    // Cleared together with the swap so that no object outlives the string it was
                    // parsed from.
                    _objectCache.Clear();
                }
            }
            finally
            {
                _cacheLock.Release();
            }
        }
        private AppSetting Get(string key)
        {
            using (var scope = _serviceScopeFactory.CreateScope())
            using (var context = scope.ServiceProvider.GetService<BaseDbContext>())
            {
                return context.AppSettings.FirstOrDefault(f => f.Key == key);
            }
        }

        public string GetString(string key, bool forceRefresh = false)
        {
            // A forced read or a cache miss queries the database without storing the result, and a
            // missing row gives null.
            if (!forceRefresh && _cache.TryGetValue(key, out var value))
            {
                return value;
            }
            return Get(key)?.Value;
        }
        public T GetValue<T>(string key, bool forceRefresh = false)
        {
            Validate.ThrowIfNull(key);
            string value = string.Empty;
            if (forceRefresh)
            {
                // A forced read skips the object cache but still overwrites its entry below with
                // the fresh result.
                value = GetString(key, forceRefresh);
            }
            else if (_objectCache.TryGetValue(key, out object obj))
            {
                // The cached object must be of type T; asking for another type under the same key
                // makes this cast throw.
                return (T)obj;
            }
            else
            {
                value = GetString(key, forceRefresh);
            }
            // Null or empty values return default(T) and are not cached, so each such call reaches
            // GetString again.
            if (string.IsNullOrEmpty(value))
            {
                return default;
            }
            var data = value.Deserialize<T>(true);
            _objectCache[key] = data;
            return data;
        }
        private void Set(string key, string value, string descriptions = null, string type = null)
        {
            using (var scope = _serviceScopeFactory.CreateScope())
            using (var context = scope.ServiceProvider.GetService<BaseDbContext>())
            {
                var setting = context.AppSettings.FirstOrDefault(f => f.Key == key);
                if (setting is null)
                {
                    setting = new AppSetting()
                    {
                        Key = key,
                        Value = value,
                        Descriptions = descriptions,
                        Type = type
                    };
                    context.AppSettings.Add(setting);
                }
                else
                {
                    setting.Key = key;
                    setting.Value = value;
                    setting.Descriptions = descriptions;
                    setting.Type = type;
                    context.Update(setting);
                }
                // Both caches change before SaveChanges, so they already hold the new value if
                // saving throws.
                _cache[key] = setting.Value;
                _objectCache.Remove(key);
                context.SaveChanges();
            }
        }

        public void SetValue(string key, string value, string descriptions = null)
        {
            Set(key, value, descriptions);
        }

        public void SetValue<T>(string key, T value, string descriptions = null)
        {
            Validate.ThrowIfNull(key);
            Validate.ThrowIfNull(value);
            // Stores the runtime type name of value, which may be a subtype of T, alongside its
            // serialized form.
            Set(key, value.Serialize(ReferenceLoopHandling.Ignore, true), descriptions, value.GetType().AssemblyQualifiedNameWithNoVersion());
        }

        public void SetValue(IAppSetting setting)
        {
            Set(setting.Key, setting.Value, setting.Descriptions, setting.Type);
        }
    }
}
