/*
 * Edits four credentials and the biometric serial port. When content renders, the text boxes load
 * from ConfiguracoesRepository, which must be set beforehand. A BackgroundWorker lists serial
 * ports off the UI thread, sorted by port, and its completion handler fills Portas and preselects
 * the port stored in application settings. Saving writes the port to both application settings and
 * the repository, commits the repository, then raises SalvarConfiguracoesEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using NuGet;
using TotemJornada.Core;
using TotemJornada.Core.Repositories;
using TotemJornada.Desktop.Properties;
using Settings = TotemJornada.Desktop.Properties.Settings;

namespace TotemJornada.Desktop.Views;

/// <summary>
///     Lógica interna para ConfiguracaoWindow.xaml
/// </summary>
public partial class ConfiguracaoWindow
{
    public ConfiguracaoWindow()
    {
        ServicoGerenciamentoSerial = new ServicoGerenciamentoSerial();
        InitializeComponent();
    }

    public delegate void SalvarConfiguracoes();

    public event SalvarConfiguracoes SalvarConfiguracoesEvent;

    public ObservableCollection<Serial> Portas { get; } = new();

    public Serial Porta { get; set; }

    private ServicoGerenciamentoSerial ServicoGerenciamentoSerial { get; }

    /// <summary>
    /// The start's repository of the four credentials, set by whoever opens the window.
    /// </summary>
    public ConfiguracoesRepository ConfiguracoesRepository { get; set; }

    /// <summary>
    /// Runs on ContentRendered rather than in the constructor, so a ConfiguracoesRepository
    /// assigned after construction is already available.
    /// </summary>
    private void Configuracoes_OnContentRendered(object pSender, EventArgs pE)
    {
        UsuarioTextBox.Text = ConfiguracoesRepository[nameof(Configuracoes.Usuario)];
        SenhaTextBox.Text = ConfiguracoesRepository[nameof(Configuracoes.Senha)];
        UsuarioIntegracaoTextBox.Text = ConfiguracoesRepository[nameof(Configuracoes.UsuarioIntegracao)];
        SenhaIntegracaoTextBox.Text = ConfiguracoesRepository[nameof(Configuracoes.SenhaIntegracao)];

        var aPortasWorker = new BackgroundWorker { WorkerReportsProgress = true };
        aPortasWorker.DoWork += PortasWorker_DoWork;
        aPortasWorker.RunWorkerCompleted += PortasWorker_RunWorkerCompleted;
        aPortasWorker.RunWorkerAsync();
    }

    private void PortasWorker_DoWork(object pSender, DoWorkEventArgs pE)
    {
        pE.Result = ServicoGerenciamentoSerial.ObterTodasSeriais()
            .OrderBy(pSerial => pSerial.Porta)
            .ToList();
    }

    private void PortasWorker_RunWorkerCompleted(object pSender, RunWorkerCompletedEventArgs pE)
    {
        // The worker was started from the UI thread, so this handler runs there and can add to the
        // bound collection directly.
        Portas.AddRange((List<Serial>)pE.Result);

        // Matches by port name against the saved setting; if that port is no longer present,
        // nothing is preselected.
        var aPortaAtual = Portas.FirstOrDefault(p => p.Porta == Settings.Default.BiometriaPorta);

        if (aPortaAtual is not null)
            PortasComboBox.SelectedValue = aPortaAtual;
    }

    private void OnClick_Salvar(object pSender, RoutedEventArgs pE)
    {
        // It is not re-enabled in this handler, so repeated clicks cannot save twice.
        SalvarButton.IsEnabled = false;

        // With no port selected, Porta is null and null is stored, clearing the saved port.
        Settings.Default.BiometriaPorta = Porta?.Porta;
        Settings.Default.Save();

        ConfiguracoesRepository[nameof(Configuracoes.Usuario)] = UsuarioTextBox.Text;
        ConfiguracoesRepository[nameof(Configuracoes.Senha)] = SenhaTextBox.Text;
        ConfiguracoesRepository[nameof(Configuracoes.UsuarioIntegracao)] = UsuarioIntegracaoTextBox.Text;
        ConfiguracoesRepository[nameof(Configuracoes.SenhaIntegracao)] = SenhaIntegracaoTextBox.Text;
        ConfiguracoesRepository[nameof(Configuracoes.BiometriaPorta)] = Porta?.Porta;
        ConfiguracoesRepository.SaveChanges();

        // Raised only after both stores are saved; the null check allows having no subscribers.
        SalvarConfiguracoesEvent?.Invoke();
    }
}
