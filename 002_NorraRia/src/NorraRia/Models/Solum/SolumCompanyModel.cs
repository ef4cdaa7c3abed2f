/*
 * Holds one row of the SolumCompanies table as plain properties; CompanyCode and StoreCode start
 * as empty strings rather than null, while both names and LastSyncAt may be null.
 */
using System;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Une company/store Solum (table SolumCompanies)
    /// </summary>
    public class SolumCompanyModel
    {
        public int Compteur { get; set; }
        public string CompanyCode { get; set; } = string.Empty;
        public string StoreCode { get; set; } = string.Empty;
        public string? CompanyName { get; set; }
        public string? StoreName { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastSyncAt { get; set; }
    }
}
