/*
 * Holds one row of the SolumGateways table as plain properties. GatewayCode starts as an empty
 * string rather than null, while the name, IP address and both seen and connection dates are
 * nullable and stay null until set.
 */
using System;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Une gateway Solum (table SolumGateways)
    /// </summary>
    public class SolumGatewayModel
    {
        public int Compteur { get; set; }
        public string GatewayCode { get; set; } = string.Empty;
        public int CompanyCompteur { get; set; }
        public string? GatewayName { get; set; }
        public string? IpAddress { get; set; }
        public bool IsOnline { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public DateTime? LastConnectionDate { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
