/*
 * Adds a property named ActionName to every Serilog event, holding the name of the method that
 * wrote the log, found by walking the call stack. WithActionName registers this enricher on a
 * logger configuration. AddPropertyIfAbsent leaves an ActionName the event already carries
 * untouched.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Diagnostics;
using System.Linq;

namespace TotemJornada.Core
{
    public class ActionName : ILogEventEnricher
    {
        public const string ActionNamePropertyName = "ActionName";

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // The first frame past this one that is outside Serilog and Microsoft.Extensions.Logging
            // is the method that logged, however deep the logging call chain is.
            var methodName = new StackTrace(1).GetFrames()
                .Select(pFrame => pFrame.GetMethod())
                .FirstOrDefault(pMetodo => pMetodo?.DeclaringType?.Namespace is string xNamespace &&
                                           !xNamespace.StartsWith("Serilog") && !xNamespace.StartsWith("Microsoft.Extensions.Logging"))
                ?.Name;

            // When no frame qualifies, methodName is null and the property is still added, with a
            // null scalar.
            logEvent.AddPropertyIfAbsent(new LogEventProperty(ActionNamePropertyName, new ScalarValue(methodName)));

        }
    }

    public static class ActionNameExtension
    {
        public static LoggerConfiguration WithActionName(this Serilog.Configuration.LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));

            return enrichmentConfiguration.With<ActionName>();
        }
    }
}
