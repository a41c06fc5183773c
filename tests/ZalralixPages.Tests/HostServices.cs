using CorUI.Services.Keychain;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Microsoft.Extensions.DependencyInjection;
using Zalralix.NativeCore;
using Zalralix.NativeCore.Services;
using Zalralix.Services;

namespace ZalralixPages.Tests;

/// <summary>
/// The stores the desktop host (ZalralixHostApp) puts over the builder's no-ops, from Zalralix.NativeCore, with the
/// vault in the test's folder. The host's Windows keychain and the online schema store stand in as empty ones.
/// </summary>
internal static class HostServices
{
    public static void Add(IServiceCollection services, string config)
    {
        Constants.ConfigureApplicationConfigPath(config);
        services.AddSingleton<IDbProvider, DbProvider>();
        services.AddSingleton<ISchemaStoreClient, NoSchemaStore>();
        services.AddSingleton<ISchemaService, SchemaService>();
        // The unknown-schema question the host asks in a dialog is answered with the guess.
        services.AddSingleton<ISchemaImportInteraction, NoOpSchemaImportInteraction>();
        services.AddSingleton<MeasurementService>();
        services.AddSingleton<IMeasurementService>(provider => provider.GetRequiredService<MeasurementService>());
        services.AddSingleton<IComparisonService, ComparisonService>();
        services.AddSingleton<IPartService, PartService>();
        services.AddSingleton<IJobService, JobService>();
        services.AddSingleton<IRecycleBinService, RecycleBinService>();
        services.AddSingleton<ICategoryService, CategoryService>();
        services.AddSingleton<IFormulaService, FormulaService>();
        services.AddSingleton<IFormulaContextService, FormulaContextService>();
        services.AddSingleton<ITableConfigurationService, TableConfigurationService>();
        services.AddSingleton<IStorageAnalysisService, StorageAnalysisService>();
        services.AddSingleton<IDatabaseSwitchService, DatabaseSwitchService>();
        services.AddSingleton<IKeychainService, MemoryKeychain>();
        services.AddSingleton<IZalralixEventReceiverService, DummyZalralixEventReceiverService>();
        services.AddSingleton<SplashService>();
    }

    private sealed class NoSchemaStore : ISchemaStoreClient
    {
        public Task<DeviceSchema?> TryFetchSchema(string hash, CancellationToken cancellationToken = default) =>
            Task.FromResult<DeviceSchema?>(null);
    }

    private sealed class MemoryKeychain : IKeychainService
    {
        private readonly Dictionary<string, string> _items = [];
        public Task<bool> Store(string key, string value) { _items[key] = value; return Task.FromResult(true); }
        public Task<string?> Retrieve(string key) => Task.FromResult(_items.GetValueOrDefault(key));
        public Task<bool> Delete(string key) => Task.FromResult(_items.Remove(key));
        public Task<bool> Contains(string key) => Task.FromResult(_items.ContainsKey(key));
        public Task<bool> StoreCredential(string service, string account, string password) => Store(service + "/" + account, password);
        public Task<string?> RetrievePassword(string service, string account) => Retrieve(service + "/" + account);
        public Task<bool> DeleteCredential(string service, string account) => Delete(service + "/" + account);
        public Task<bool> ContainsCredential(string service, string account) => Contains(service + "/" + account);
    }
}
