/*
 * Declares storage of research query audit entries and ways to read them back: as a per-IP count
 * since a given time, or as recent lists.
 */
using NorraRia.Datas.Databases.Research.Models;

namespace NorraRia.Datas.Databases.Research.Interfaces;

/// <summary>
/// Repository for managing research audit logs
/// </summary>
public interface IResearchAuditRepository
{
    Task<int> LogQueryAsync(ResearchAuditLog log);
    Task<int> GetQueryCountByIPAsync(string clientIP, DateTime since);
    /// <summary>
    /// When no count is passed, 100 entries are requested; the per-IP list below defaults to 50.
    /// </summary>
    Task<List<ResearchAuditLog>> GetRecentLogsAsync(int count = 100);
    Task<List<ResearchAuditLog>> GetLogsByIPAsync(string clientIP, int count = 50);
}
