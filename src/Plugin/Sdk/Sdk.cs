/*
 * Provides shared plug-in SDK pieces: marker types, conversion and Rx disposal extensions, cached
 * host lookups, and a base service that loads an XML configuration of type T. Get resolves the
 * config per path through the cache: the user file first, then the base file, then a default built
 * in code. Save writes the user file, replaces the cached value and then notifies Changed
 * subscribers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Serialization;
using LazyCache;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.Sdk.Interfaces
{
    public interface IGeneralConstantsService
    {
    }

    public interface IWorker
    {
    }
}

namespace Plugin.Sdk.Attributes
{
    public class PrecreationAttribute : Attribute
    {
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class CommonExtensions
    {
        public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);
        /// <summary>
        /// Convert.ToInt32 rounds a decimal to the nearest integer, with ties going to the even one
        /// (2.5 gives 2, 3.5 gives 4). It throws OverflowException outside the int range, and
        /// ToLong behaves the same way for long.
        /// </summary>
        public static int ToInt(this decimal value, IFormatProvider provider) => Convert.ToInt32(value, provider);
        public static long ToLong(this decimal value, IFormatProvider provider) => Convert.ToInt64(value, provider);

        public static void DisposeWith(this IDisposable disposable, CompositeDisposable disposables) => disposables.Add(disposable);

        /// <summary>
        /// The first user flagged IsCourier is cached under the fixed key "courier", so later calls
        /// return that same user without asking the host again; First throws when the host has no
        /// courier.
        /// </summary>
        public static User GetCourier(this IOperationService operationService, IAppCache cache) =>
            cache.GetOrAdd("courier", () => operationService.GetUsers().First(u => u.IsCourier));

        /// <summary>
        /// The first delivery cancel cause is cached the same way, under "cancelCause", and First
        /// throws on an empty list.
        /// </summary>
        public static Reference GetCancelCause(this IOperationService operationService, IAppCache cache) =>
            cache.GetOrAdd("cancelCause", () => operationService.GetDeliveryCancelCauses().First());
    }
}

namespace Plugin.Sdk.Services
{
    public abstract class BaseConfigurationService<T> where T : class
    {
        private readonly IPluginIntegrationService _integrationService;
        private readonly IAppCache _appCache;
        private readonly Subject<T> _changed = new Subject<T>();

        protected BaseConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger)
        {
            _integrationService = integrationService;
            _appCache = appCache;
        }

        public IObservable<T> Changed => _changed;
        protected abstract string BaseConfigFileName { get; }
        protected abstract string ConfigFileName { get; }
        protected abstract T GetDefaultConfig();

        /// <summary>
        /// The cache key is the full path of the user file, so a cached value is returned until
        /// Save replaces it. A default from GetDefaultConfig is cached but never written to disk.
        /// </summary>
        public T Get() => _appCache.GetOrAdd(GetPath(ConfigFileName), () => Read(ConfigFileName) ?? Read(BaseConfigFileName) ?? GetDefaultConfig());

        public void Save(T config)
        {
            using (var stream = File.Create(GetPath(ConfigFileName)))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, config);
            }
            // The cache is updated before OnNext, so a subscriber that calls Get from its handler
            // already sees the saved value.
            _appCache.Add(GetPath(ConfigFileName), config);
            _changed.OnNext(config);
        }

        private T Read(string fileName)
        {
            // A missing file yields a null reader and so a null result, which lets Get fall
            // through to the next source; a using declaration accepts null.
            using var reader = File.Exists(GetPath(fileName)) ? File.OpenText(GetPath(fileName)) : null;
            return reader == null ? null : (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        private string GetPath(string fileName) => Path.Combine(_integrationService.GetConfigsDirectoryPath(), fileName);
    }
}
