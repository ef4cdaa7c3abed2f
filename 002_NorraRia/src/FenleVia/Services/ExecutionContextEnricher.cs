/*
 * Adds execution-context properties to every Serilog event. Enrich asks the injected service for
 * the current context on each call. It then attaches the source, correlation id, optional user
 * fields and the full context string.
 */
using Serilog.Core;
using Serilog.Events;
using SerilogLog = Serilog.Log;
using NorraRia.Datas.Common.Services.Interfaces;

namespace FenleVia.Services
{
 /// <summary>
 /// Serilog enricher que adiciona contexto de execução aos logs
 /// </summary>
 public class ExecutionContextEnricher : ILogEventEnricher
 {
 private readonly IExecutionContextService _contextService;

 public ExecutionContextEnricher(IExecutionContextService contextService)
 {
 _contextService = contextService;
 }

 public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
 {
 var context = _contextService.GetContext();
 
 // Adiciona propriedades de contexto
 logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ExecutionSource", context.Source.ToString()));
 logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("CorrelationId", context.CorrelationId));
 
 // UserId is logged under the property name ApiClient, and null or empty user fields are skipped.
 // AddPropertyIfAbsent leaves any property already set on the event unchanged.
 if (!string.IsNullOrEmpty(context.UserId))
 {
 logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ApiClient", context.UserId));
 }
 
 if (!string.IsNullOrEmpty(context.UserName))
 {
 logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("UserName", context.UserName));
 }
 
 // Adiciona toda a string de contexto como uma propriedade
 logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ExecutionContext", context.ToString()));
 }
 }
}
