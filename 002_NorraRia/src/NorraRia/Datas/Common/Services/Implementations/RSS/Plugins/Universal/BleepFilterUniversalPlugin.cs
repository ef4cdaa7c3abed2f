/*
 * Removes feed items whose title, description or any string custom field contains one of a fixed
 * list of words, matched as whole words regardless of case. The word list and its regular
 * expression are built once in the constructor, and initialization and disposal do nothing. The
 * plugin only accepts the filtering stage with a non-empty item list. It edits the context's item
 * list in place and records what it removed as plugin data on the same context.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TVTools.Plugins.Interfaces;
using TVTools.Plugins.Interfaces.Models;

namespace NorraRia.Datas.Common.Services.Implementations.RSS.Plugins.Universal;

/// <summary>
/// 敏感内容过滤插件
/// 检测和过滤包含敏感词汇的内容
/// </summary>
public class BleepFilterUniversalPlugin : IRssUniversalPlugin
{
    private ILogger? _logger;
    private readonly List<string> _offensiveWords;
    private readonly Regex _offensivePattern;
    
    #region IUniversalPlugin Implementation
    
    public string PluginId => "BleepFilter";
    public string Name => "BleepFilter";
    public string Description => "Filters offensive content from RSS feeds";
    public string Version => "1.0.0";
    public string Author => "TVTools Team";
    public ProcessingStage SupportedStages => ProcessingStage.Filtering;
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Also reported as ProcessingPriority in GetCapabilities.
    /// </summary>
    public int Priority => 50;
    public string[] Tags => new[] { "content-filter", "moderation" };
    public string? ConfigurationSchema => null;
    
    public BleepFilterUniversalPlugin()
    {
        // 默认敏感词列表
        _offensiveWords = ["offensant1", "offensant2", "inapproprié"];
        
        // 构建正则表达式模式
        var pattern = string.Join("|",
            _offensiveWords.Select(w => $@"\b{Regex.Escape(w)}\b"));
        // Each word is regex-escaped and wrapped in \b word boundaries, then joined with | so one
        // match test covers the whole list; because of the boundaries a listed word inside a
        // longer word, such as offensant1 within offensant12, does not match.
        _offensivePattern = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
    
    public async Task InitializeAsync(Dictionary<string, object>? configuration = null)
    {
        // Configuration is ignored, so the word list cannot be changed after construction.
        await Task.CompletedTask;
    }
    
    public async Task DisposeAsync()
    {
        await Task.CompletedTask;
    }
    
    public PluginCapabilities GetCapabilities()
    {
        return new PluginCapabilities
        {
            SupportedFormats = new HashSet<string> { "RSS", "ATOM" },
            SupportedContentTypes = new HashSet<string> { "application/rss+xml", "application/atom+xml", "text/xml" },
            SupportedUrlPatterns = new List<string>(),
            SupportedFileExtensions = new HashSet<string> { ".rss", ".xml" },
            CanProcessRawData = false,
            AlwaysProcess = false,
            ProcessingPriority = Priority,
            Description = Description
        };
    }
    
    public bool CanProcess(object input, UniversalPluginContext context)
    {
        // A disabled plugin, any stage other than Filtering, or a null or empty item list all
        // decline.
        if (!IsEnabled || context.CurrentStage != ProcessingStage.Filtering)
            return false;
        
        return context.Items?.Any() == true;
    }
    
    public async Task<PluginResult> ProcessAsync(object input, UniversalPluginContext context)
    {
        try
        {
            _logger?.LogInformation("[{Plugin}] Starting offensive content filtering", Name);
            
            // Checked again because ProcessAsync can be called without CanProcess; an empty list
            // gives a failure result, not a success with zero removals.
            if (context.Items == null || !context.Items.Any())
            {
                return new PluginResult
                {
                    Success = false,
                    Message = "No items to filter"
                };
            }
            
            var removedCount = 0;
            var removedItems = new List<PreviewItem>();
            
            // 过滤掉包含敏感内容的项目
            for (var i = context.Items.Count - 1; i >= 0; i--)
            {
                // Walking from the end lets RemoveAt drop an item without shifting indices still
                // to be visited: for items A, B, C with B matching, C at 2 is kept, B at 1 is
                // removed, then A at 0 is checked. removedItems therefore ends up in reverse feed
                // order.
                var item = context.Items[i];
                
                if (ContainsOffensiveContent(item))
                {
                    removedItems.Add(item);
                    context.Items.RemoveAt(i);
                    removedCount++;
                }
            }
            
            if (removedCount > 0)
            {
                _logger?.LogWarning("[{Plugin}] Filtered {Count} items containing offensive content",
                    Name, removedCount);
                
                // 将移除的项目信息保存到上下文
                context.SetPluginData("BleepFilter.RemovedItems", removedItems);
                // Plugin data is written only when something was removed, so readers must handle
                // missing keys after a run that filtered nothing.
                context.SetPluginData("BleepFilter.FilteredCount", removedCount);
            }
            
            // On success ProcessedData is the same, now shortened, list object held by the
            // context.
            return new PluginResult
            {
                Success = true,
                Message = $"Filtered {removedCount} offensive items",
                ProcessedData = context.Items
            };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[{Plugin}] Failed to filter content", Name);
            
            // Any exception becomes a failure result with the full exception text in Error; items
            // removed before the exception stay removed.
            return new PluginResult
            {
                Success = false,
                Message = $"Failed to filter: {ex.Message}",
                Error = ex.ToString()
            };
        }
    }
    
    #endregion
    
    #region Private Methods
    
    /// <summary>
    /// Returns on the first match, checking Title, then Description, then the values of Fields;
    /// field values that are not strings are skipped.
    /// </summary>
    private bool ContainsOffensiveContent(PreviewItem item)
    {
        // 检查标题
        if (!string.IsNullOrEmpty(item.Title) && _offensivePattern.IsMatch(item.Title))
            return true;
        
        // 检查描述
        if (!string.IsNullOrEmpty(item.Description) && _offensivePattern.IsMatch(item.Description))
            return true;
        
        // 检查自定义字段
        foreach (var field in item.Fields.Values)
        {
            if (field is string strValue && _offensivePattern.IsMatch(strValue))
                return true;
        }
        
        return false;
    }

    private void CensorContent(PreviewItem item)
    {
        // 如果需要保留项目但替换敏感词，可以使用此方法
        if (!string.IsNullOrEmpty(item.Title))
        {
            item.Title = _offensivePattern.Replace(item.Title, match => new string('*', match.Value.Length));
        }
        
        if (!string.IsNullOrEmpty(item.Description))
        {
            item.Description = _offensivePattern.Replace(item.Description, match => new string('*', match.Value.Length));
        }
    }
    
    #endregion
}
