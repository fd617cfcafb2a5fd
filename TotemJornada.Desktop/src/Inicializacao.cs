using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog;
using Serilog.Extensions.Logging;
using TotemJornada.Core;

namespace TotemJornada.Desktop;

/// <summary>
/// The parts of the start that need no WPF: the logger and the settings.
/// </summary>
public static class Inicializacao
{
    private const string ModeloLog = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{ActionName}] {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// Daily files logs/logYYYYMMDD.log, whose names sort by date as LogWindow expects; the
    /// returned factory makes the ILogger&lt;T&gt; that the Core's constructors ask for.
    /// </summary>
    public static ILoggerFactory CriarLoggerFactory()
    {
        Log.Logger = new LoggerConfiguration()
            .Enrich.WithActionName()
            .WriteTo.File(Path.Combine("logs", "log.log"), rollingInterval: RollingInterval.Day, outputTemplate: ModeloLog)
            .CreateLogger();
        return new SerilogLoggerFactory(Log.Logger, true);
    }

    public static AppSettings LerAppSettings()
    {
        return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
    }
}
