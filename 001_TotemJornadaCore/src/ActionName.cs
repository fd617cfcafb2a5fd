using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Diagnostics;

namespace TotemJornada.Core
{
    public class ActionName : ILogEventEnricher
    {
        public const string ActionNamePropertyName = "ActionName";

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // Frame 13 is a fixed depth into the logging call chain; any change in how Serilog is
            // invoked shifts which method name lands here.
            var methodName = new StackTrace()
                .GetFrame(13)
                .GetMethod()
                .Name;

            // AddPropertyIfAbsent keeps an ActionName already set on the event, so an explicit
            // value wins over the stack-derived one.
            logEvent.AddPropertyIfAbsent(new LogEventProperty(ActionNamePropertyName, new ScalarValue(methodName)));

        }
    }

    public static class ActionNameExtension
    {
        /// <summary>
        /// Registers the enricher so every event passes through the stack walk above.
        /// </summary>
        public static LoggerConfiguration WithActionName(this Serilog.Configuration.LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));

            return enrichmentConfiguration.With<ActionName>();
        }
    }
}
