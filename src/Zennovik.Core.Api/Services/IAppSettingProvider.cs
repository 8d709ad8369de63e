/*
 * Declares a contract for getting and setting application settings by string key, as raw strings
 * or typed values, with an asynchronous reload.
 */
using System.Threading.Tasks;
using Zennovik.Core.Domain.Entities.Common;

namespace Zennovik.Core.Api.Services
{
    public interface IAppSettingProvider
    {
        string this[string key] { get; set; }

        string GetString(string key, bool forceRefresh = false);
        /// <summary>
        /// forceRefresh defaults to false, so callers must opt in to a refresh.
        /// </summary>
        T GetValue<T>(string key, bool forceRefresh = false);
        void SetValue(string key, string value, string description = null);
        void SetValue(IAppSetting setting);
        void SetValue<T>(string key, T value, string descriptions = null);

        Task ReLoadAsync();
    }
}
