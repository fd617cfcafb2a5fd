/*
 * Iniciar runs the loop on a task, and Parar cancels it and waits for it. Each pass connects if
 * needed, rejects a sensor reporting baud rate 0, syncs, then identifies until the next sync is
 * due. Any failure disposes the driver, waits SegundosEntreReconexao and retries, and the first
 * good pass after a failure reports Reconectado. Both events fire on the loop's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TotemJornada.Core;
using TotemJornada.Core.Models;
using TotemJornada.Core.Repositories;
using TotemJornada.Fingerprint;
using static TotemJornada.Fingerprint.BiometriaAdafruit;

namespace TotemJornada.Desktop;

/// <summary>
/// Joins the sensor to the Core's services on one background thread, so sync and identification
/// never share the driver: connects and reconnects, loads the sensor from the server's people
/// every SegundosEntreSincronizacao, and between syncs identifies fingers and registers punches.
/// </summary>
public class ServicoLeitorBiometria
{
    public delegate void EventoStatus(BiometriaAdafruitStatus pStatus);

    public delegate void EventoBatida(TotemJornadaBiometria pPessoa, ServicoIntegracao.ValidarBiometriaResponse pResposta);

    private readonly AppSettings AppSettings;
    private readonly ILogger<ServicoLeitorBiometria> Logger;
    private readonly ServicoBiometria ServicoBiometria;
    private readonly ServicoIntegracao ServicoIntegracao;
    /// <summary>
    /// The four credentials by the names of Configuracoes; the start hands in the
    /// ConfiguracoesRepository, so what ConfiguracaoWindow saves is read at the next use.
    /// </summary>
    private readonly Dictionary<string, string> Credenciais;
    private readonly Func<string> Porta;
    /// <summary>
    /// Set by Iniciar; Parar takes a null Tarefa to mean nothing is running.
    /// </summary>
    private CancellationTokenSource Cancelamento;
    private Task Tarefa;
    /// <summary>
    /// Created on first use and nulled by Desconectar, so after a failure the next pass opens the
    /// port again with a fresh Porta().
    /// </summary>
    private Biometria Biometria;
    /// <summary>
    /// The last person and time punched, used to drop repeats; null at start, so the first punch
    /// always goes through.
    /// </summary>
    private int? UltimaPessoa;
    private DateTime UltimaBatida;

    public ServicoLeitorBiometria(AppSettings pAppSettings, ILogger<ServicoLeitorBiometria> pLogger, ServicoBiometria pServicoBiometria,
        ServicoIntegracao pServicoIntegracao, Dictionary<string, string> pCredenciais, Func<string> pPorta)
    {
        AppSettings = pAppSettings;
        Logger = pLogger;
        ServicoBiometria = pServicoBiometria;
        ServicoIntegracao = pServicoIntegracao;
        Credenciais = pCredenciais;
        Porta = pPorta;
    }

    public event EventoStatus OnStatus;

    public event EventoBatida OnBatida;

    public void Iniciar()
    {
        // A fresh source on each start, since a cancelled one stays cancelled.
        Cancelamento = new CancellationTokenSource();
        var aToken = Cancelamento.Token;
        Tarefa = Task.Run(() => Executar(aToken));
    }

    public void Parar()
    {
        if (Tarefa is null)
            return;
        Cancelamento.Cancel();
        // Waits until the loop has left and disposed the driver, so the port is free for the next
        // Iniciar.
        Tarefa.Wait();
        Tarefa = null;
    }

    private void Executar(CancellationToken pToken)
    {
        var aPerdido = false;
        while (!pToken.IsCancellationRequested)
        {
            try
            {
                Biometria ??= new BiometriaAdafruit(Porta(), AppSettings.BiometriaMilissegundosLeitura);
                var aConfiguracao = Biometria.ConfiguraModulo();
                // Treated as no answer and thrown, so the catch below handles it like any other
                // failure.
                if (aConfiguracao.baudRate == 0)
                    throw new TimeoutException("O sensor de biometria não respondeu.");
                if (aPerdido)
                {
                    aPerdido = false;
                    OnStatus?.Invoke(BiometriaAdafruitStatus.Reconectado);
                }

                Sincronizar(aConfiguracao);
                // With 300 seconds, fingers are identified for five minutes before the next sync.
                var aProximaSincronizacao = DateTime.Now.AddSeconds(AppSettings.SegundosEntreSincronizacao);
                while (DateTime.Now < aProximaSincronizacao)
                {
                    // Never 0: IdentificaDigital takes 0 as no time limit.
                    Identificar(Math.Max(1, (long)(aProximaSincronizacao - DateTime.Now).TotalMilliseconds), pToken);
                }
            }
            catch (OperationCanceledException) when (pToken.IsCancellationRequested)
            {
            }
            catch (Exception aException)
            {
                Logger.LogError(aException, "Falha no sensor de biometria: {Mensagem}", aException.Message);
                aPerdido = true;
                Desconectar();
                // Waiting on the token's handle lets Parar end the delay at once instead of after
                // the full interval.
                pToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(AppSettings.SegundosEntreReconexao));
            }
        }
        Desconectar();
    }

    /// <summary>
    /// Notepad page 0 holds the totem's serial: a sensor holding anything else is new. When the
    /// server's people changed, the sensor's library is rebuilt with one page per person.
    /// </summary>
    private void Sincronizar(ConfiguracaoBiometria pConfiguracao)
    {
        var aNumeroSerial = ServicoBiometria.ObterNumeroSerial();
        var aNotepad = aNumeroSerial.To32Bytes();
        Biometria.LeNotepad32(0);
        var aPerifericoNovo = !Biometria.getNotepad32().SequenceEqual(aNotepad);
        var aRequest = new SincronizarRequest(pConfiguracao.contagemDeTemplates, aPerifericoNovo, aNumeroSerial.ToString());
        // Credentials are read at each call; a false result leaves the sensor's library as it is.
        if (!ServicoBiometria.Sincronizar(aRequest, Credenciais[nameof(Configuracoes.Usuario)], Credenciais[nameof(Configuracoes.Senha)], out _))
            return;

        // Pages follow the list's order from 0: the first person gets page 0, the third page 2.
        Biometria.ApagaMemoria();
        ushort aPagina = 0;
        foreach (var aPessoa in ServicoBiometria.Listar())
        {
            // A page is assigned even when the sensor refuses the template, so later people keep
            // the pages they were written to.
            var aResultado = (CodigoDeConfirmacao)Biometria.AdicionaDigital(aPagina, aPessoa.Biometria);
            if (aResultado != CodigoDeConfirmacao.Ok)
                Logger.LogWarning("Digital de {Nome} não gravada no sensor: {Resultado}", aPessoa.Nome, aResultado);
            ServicoBiometria.DefinePagina(aPessoa, aPagina++);
        }
        ServicoBiometria.Salvar();
        // The serial goes on page 0 only after the pages are saved.
        Biometria.EscreveNoNotepad32(0, aNotepad);
    }

    private void Identificar(long pTimeoutMs, CancellationToken pToken)
    {
        var aResultado = (CodigoDeConfirmacao)Biometria.IdentificaDigital(pTimeoutMs, out _, pToken);
        // The matched page is turned back into a person through the pages Sincronizar assigned.
        var aPessoa = aResultado == CodigoDeConfirmacao.Ok ? ServicoBiometria.ObterPorIdPagina(Biometria.getPaginaMemoria()) : null;
        // An unknown finger and a page with no person both show as not found.
        if (aResultado == CodigoDeConfirmacao.NaoEncontradoNaBiblioteca || (aResultado == CodigoDeConfirmacao.Ok && aPessoa is null))
        {
            OnStatus?.Invoke(BiometriaAdafruitStatus.PessoaNaoEncontrada);
            return;
        }
        // Other codes, such as a wait that ended with no finger, return here quietly. With 60
        // seconds between punches, the same person at 0 s and 30 s gets only the first punch;
        // anyone else in between resets this.
        if (aPessoa is null || (aPessoa.IdPessoa == UltimaPessoa && DateTime.Now - UltimaBatida < TimeSpan.FromSeconds(AppSettings.SegundosEntreBatidas)))
            return;

        try
        {
            var aResposta = ServicoIntegracao.ValidarBiometria(Credenciais[nameof(Configuracoes.UsuarioIntegracao)],
                Credenciais[nameof(Configuracoes.SenhaIntegracao)], aPessoa);
            // Recorded only after the server answered, so a failed call does not block the next
            // try.
            UltimaPessoa = aPessoa.IdPessoa;
            UltimaBatida = DateTime.Now;
            OnBatida?.Invoke(aPessoa, aResposta);
        }
        catch (Exception aException)
        {
            Logger.LogError(aException, "Falha ao registrar a batida de {Nome}: {Mensagem}", aPessoa.Nome, aException.Message);
        }
    }

    private void Desconectar()
    {
        Biometria?.Dispose();
        Biometria = null;
    }
}
