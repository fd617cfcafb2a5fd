/*
 * Polls internet reachability by pinging the host of the update service address, and raises
 * OnChanged when the result differs from the last one. StartAsync starts the loop on an internal
 * cancellation source and returns at once unless the loop has already finished. Stop cancels the
 * loop. Conectado starts as null, so the first check always raises the event.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace TotemJornada.Core
{
    public class ServicoDisponibilidadeInternet
    {
        public delegate void EventoDisponibilidadeInternet(bool pConectado);
        
        private readonly AppSettings AppSettings;
        private readonly ILogger<ServicoDisponibilidadeInternet> Logger;
        private readonly CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();
        private Task Task;

        public bool? Conectado = null;
        
        public ServicoDisponibilidadeInternet(AppSettings pAppSettings, ILogger<ServicoDisponibilidadeInternet> pLogger)
        {
            this.Logger = pLogger;
            this.AppSettings = pAppSettings;
        }

        public event EventoDisponibilidadeInternet OnChanged;

        public Task StartAsync(CancellationToken pCancellationToken)
        {
            Task = ExecuteAsync(CancellationTokenSource.Token);
            if (Task.IsCompleted)
                return Task;

            return Task.CompletedTask;
        }

        public void Stop()
        {
            CancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Envia pings para o host do serviço de atualização com intervalo de verificação configurável,
        /// informando um evento no caso de alterações de disponibilidade
        /// </summary>        
        protected async Task ExecuteAsync(CancellationToken pCancellationToken)
        {
            while (!pCancellationToken.IsCancellationRequested)
            {
                var xConectado = EstaConectado();
                var xMudouStatus = Conectado != xConectado;

                if (xMudouStatus)
                {
                    Conectado = xConectado;
                    OnChanged?.Invoke(xConectado);
                }

                // After Stop, Delay throws TaskCanceledException, which ends the task as canceled.
                await Task.Delay(TimeSpan.FromSeconds(AppSettings.SegundosEntreVerificacaoInternet), pCancellationToken);
            }
        }

        private bool EstaConectado()
        {
            try
            {
                using var ping = new Ping();
                // Blocks the loop until a reply arrives or the timeout expires; a setting of 5
                // seconds gives 5000 ms.
                var reply = ping.Send(new Uri(AppSettings.ServicoAtualizacaoUri).Host, 
                    timeout: AppSettings.SegundosTimoutVerificacaoInternet * 1000);
                return reply?.Status == IPStatus.Success;
            }
            catch (Exception xException)
            {
                Logger.LogError(xException, xException.Message);
                // An invalid address or a failed name lookup is also reported as disconnected.
                return false;
            }
        }
    }
}
