/*
 * Shows the reader status, each punch, the internet state and a new version. All of these are
 * raised from other threads and go through Dispatcher.BeginInvoke. A punch stays on screen for a
 * time set by its word count, after which a DispatcherTimer clears it. On load the reader starts
 * if a port is saved, otherwise the settings window opens, and saving there restarts the reader.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TotemJornada.Core;
using TotemJornada.Core.Models;
using TotemJornada.Core.Repositories;
using TotemJornada.Desktop.Properties;
using TotemJornada.Desktop.Views;

namespace TotemJornada.Desktop;

/// <summary>
/// Shows what the reader flow and the services raise; their work reaches it through the Dispatcher.
/// </summary>
public partial class MainWindow
{
    private readonly AppSettings AppSettings;
    private readonly ConfiguracoesRepository ConfiguracoesRepository;
    private readonly ServicoLeitorBiometria ServicoLeitorBiometria;
    /// <summary>
    /// Ticks on the UI thread, so its handler touches the controls directly.
    /// </summary>
    private readonly DispatcherTimer TempoLeitura = new();

    public MainWindow(AppSettings pAppSettings, ConfiguracoesRepository pConfiguracoesRepository, ServicoLeitorBiometria pServicoLeitorBiometria)
    {
        AppSettings = pAppSettings;
        ConfiguracoesRepository = pConfiguracoesRepository;
        ServicoLeitorBiometria = pServicoLeitorBiometria;
        InitializeComponent();

        // Clearing passes null, which stops the timer and returns before restarting it, so each
        // message is cleared once.
        TempoLeitura.Tick += (_, _) => MostrarBatida(null, null);
        ServicoLeitorBiometria.OnStatus += pStatus => Dispatcher.BeginInvoke(() => LeitorTextBlock.Text = $"Leitor: {pStatus}");
        ServicoLeitorBiometria.OnBatida += (pPessoa, pResposta) => Dispatcher.BeginInvoke(() => MostrarBatida(pPessoa, pResposta));
        Loaded += (_, _) =>
        {
            if (string.IsNullOrEmpty(Settings.Default.BiometriaPorta))
                AbrirConfiguracao();
            else
                ServicoLeitorBiometria.Iniciar();
        };
    }

    public void MostrarInternet(bool pConectado)
    {
        Dispatcher.BeginInvoke(() => InternetTextBlock.Text = pConectado ? "Internet: conectada" : "Internet: sem conexão");
    }

    public void MostrarAtualizacao(string pNumero)
    {
        Dispatcher.BeginInvoke(() => VersaoTextBlock.Text = $"Nova versão: {pNumero}");
    }

    /// <summary>
    /// The message stays for as long as its words take to read at PalavrasPorMinutoLeitura; a
    /// null person clears the screen.
    /// </summary>
    private void MostrarBatida(TotemJornadaBiometria pPessoa, ServicoIntegracao.ValidarBiometriaResponse pResposta)
    {
        // Stopped first, so a punch arriving while another shows gets a full interval of its own.
        TempoLeitura.Stop();
        FotoPessoaImage.Source = pPessoa is null ? null : new BitmapImage(pPessoa.FotoPessoaSanitizadaUri);
        FotoEmpresaImage.Source = pPessoa?.FotoEmpresaSanitizadaUri is null ? null : new BitmapImage(pPessoa.FotoEmpresaSanitizadaUri);
        NomeTextBlock.Text = pPessoa?.Nome;
        MensagemTextBlock.Text = pResposta?.Mensagem;
        if (pResposta is null)
            return;

        var aPalavras = pResposta.Mensagem.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // Example: 10 words at 200 words per minute gives 10 / 200 = 0.05 minutes, or 3 seconds; a
        // message with no words counts as one.
        TempoLeitura.Interval = TimeSpan.FromMinutes(Math.Max(1, aPalavras) / (double)AppSettings.PalavrasPorMinutoLeitura);
        TempoLeitura.Start();
    }

    private void AbrirConfiguracao()
    {
        var aJanela = new ConfiguracaoWindow { ConfiguracoesRepository = ConfiguracoesRepository };
        // Runs on a worker because Parar waits for the reader's loop to end. Parar returns at once
        // when the reader never started, so a first save also starts it.
        aJanela.SalvarConfiguracoesEvent += () => Task.Run(() =>
        {
            ServicoLeitorBiometria.Parar();
            ServicoLeitorBiometria.Iniciar();
        });
        aJanela.Show();
    }

    private void OnClick_Configuracoes(object pSender, RoutedEventArgs pE)
    {
        AbrirConfiguracao();
    }

    private void OnClick_Logs(object pSender, RoutedEventArgs pE)
    {
        new LogWindow().Show();
    }
}
