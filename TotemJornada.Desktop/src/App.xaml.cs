/*
 * Builds everything once at start: the logger factory and settings, then the repositories and
 * services, each given its dependencies by constructor, then the main window, which starts the
 * reader itself on load. Internet watching starts only when the settings enable it. The update
 * check runs on a worker thread whose callback reaches the window. OnExit stops the two services
 * kept in fields and then flushes the log.
 */
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using Serilog;
using TotemJornada.Core;
using TotemJornada.Core.Repositories;
using TotemJornada.Desktop.Properties;

namespace TotemJornada.Desktop;

/// <summary>
/// The program's start: logging, settings, the Core's repositories and services, created once,
/// and the main window.
/// </summary>
public partial class App
{
    /// <summary>
    /// Kept as fields, unlike the other services, because OnExit must stop them.
    /// </summary>
    private ServicoDisponibilidadeInternet ServicoDisponibilidadeInternet;
    private ServicoLeitorBiometria ServicoLeitorBiometria;

    protected override void OnStartup(StartupEventArgs pE)
    {
        base.OnStartup(pE);
        var aLoggerFactory = Inicializacao.CriarLoggerFactory();
        var aLogger = aLoggerFactory.CreateLogger<App>();
        var aAppSettings = Inicializacao.LerAppSettings();

        var aConfiguracoesRepository = new ConfiguracoesRepository(aLoggerFactory.CreateLogger<ConfiguracoesRepository>());
        var aServicoBiometria = new ServicoBiometria(aAppSettings, aLoggerFactory.CreateLogger<ServicoBiometria>(),
            new BiometriaRepository(aLoggerFactory.CreateLogger<BiometriaRepository>()),
            new NumeroSerialRepository(aLoggerFactory.CreateLogger<NumeroSerialRepository>()));
        var aServicoIntegracao = new ServicoIntegracao(aAppSettings, aLoggerFactory.CreateLogger<ServicoIntegracao>());
        var aServicoAtualizacao = new ServicoAtualizacao(aLoggerFactory.CreateLogger<ServicoAtualizacao>(), aAppSettings, aConfiguracoesRepository);
        ServicoDisponibilidadeInternet = new ServicoDisponibilidadeInternet(aAppSettings, aLoggerFactory.CreateLogger<ServicoDisponibilidadeInternet>());
        // The port goes in as a function, so each new connection reads the setting saved at that
        // moment rather than the one read at start.
        ServicoLeitorBiometria = new ServicoLeitorBiometria(aAppSettings, aLoggerFactory.CreateLogger<ServicoLeitorBiometria>(),
            aServicoBiometria, aServicoIntegracao, aConfiguracoesRepository, () => Settings.Default.BiometriaPorta);

        var aJanela = new MainWindow(aAppSettings, aConfiguracoesRepository, ServicoLeitorBiometria);
        MainWindow = aJanela;
        aJanela.Show();

        if (aAppSettings.ServicoDisponibilidadeInternetHabilitado)
        {
            // Subscribed before StartAsync, so the first change already reaches the window.
            ServicoDisponibilidadeInternet.OnChanged += aJanela.MostrarInternet;
            ServicoDisponibilidadeInternet.StartAsync(CancellationToken.None);
        }

        var aVersaoAtual = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        // Runs off the UI thread, and the callback runs on a worker too, which is why
        // MostrarAtualizacao dispatches.
        Task.Run(() => aServicoAtualizacao.ExisteAtualizacao(aVersaoAtual, pVersao =>
        {
            aLogger.LogInformation("Nova versão disponível: {Versao}", pVersao.Numero);
            aJanela.MostrarAtualizacao(pVersao.Numero);
        }));
    }

    protected override void OnExit(ExitEventArgs pE)
    {
        // Null-conditional because the fields stay null if start-up threw before creating them;
        // the services stop before the flush so their last lines reach the file.
        ServicoDisponibilidadeInternet?.Stop();
        ServicoLeitorBiometria?.Parar();
        Log.CloseAndFlush();
        base.OnExit(pE);
    }
}
