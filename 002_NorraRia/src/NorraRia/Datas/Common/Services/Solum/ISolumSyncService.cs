namespace NorraRia.Datas.Common.Services.Solum;

/// <summary>
/// Synchronisation des labels, gateways et companies depuis l'API Solum
/// </summary>
public interface ISolumSyncService
{
    bool ShouldSync();
    Task<int> SyncLabelsAsync(string companyCode, string storeCode);
}
