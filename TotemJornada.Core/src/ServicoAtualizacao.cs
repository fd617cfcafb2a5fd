/*
 * Looks for a release newer than the running one. UltimaVersao downloads the release list, trying
 * up to three times and waiting 5 s and then 10 s between failures. MaiorVersao parses each
 * non-blank line into a Versao and picks the highest by numeric version. ExisteAtualizacao calls
 * the given action only when that pick's number differs from the current one, and it logs errors
 * instead of throwing them.
 */
using Microsoft.Extensions.Logging;
using TotemJornada.Core.Models;
using TotemJornada.Core.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TotemJornada.Core
{
    public class ServicoAtualizacao
    {
        private const int TENTATIVAS = 3;

        private readonly string ServicoAtualizacaoUri;
        private readonly ILogger<ServicoAtualizacao> Logger;
        /// <summary>
        /// Shared by all instances; each request fails after 30 seconds.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };

        public readonly ConfiguracoesRepository ConfiguracoesRepository;

        public ServicoAtualizacao(ILogger<ServicoAtualizacao> pLogger, AppSettings pAppSettings, ConfiguracoesRepository pConfiguracoesRepository)
        {
            this.Logger = pLogger;
            this.ConfiguracoesRepository = pConfiguracoesRepository;
            this.ServicoAtualizacaoUri = pAppSettings.ServicoAtualizacaoUri;
        }

        public string ServicoAtualizacaoBaseUri
        {
            get
            {
                var uri = new Uri(ServicoAtualizacaoUri);
                // Drops the last path segment and any query: for a path /a/b/RELEASES the result
                // is the scheme and host followed by /a/b/.
                var path = uri.AbsolutePath.Substring(0, uri.AbsolutePath.LastIndexOf('/') + 1);
                return uri.GetLeftPart(UriPartial.Authority) + path;
            }
        }

        /// <summary>
        /// Runs synchronously, blocking through UltimaVersao's retries and waits, and returns an
        /// already completed task.
        /// </summary>
        public Task ExisteAtualizacao(string pVersaoAtual, Action<Versao> pAcao)
        {
            try
            {
                var mUltimaVersao = UltimaVersao();
                // Any difference counts, so a listed version lower than the current one also
                // triggers the action.
                if ((mUltimaVersao != null) && (pVersaoAtual != mUltimaVersao.Numero))
                {
                    pAcao(mUltimaVersao);
                }
            }
            catch (Exception xException)
            {
                var xExceptionComCausa = xException is AggregateException
                    ? xException.GetBaseException()
                    : xException;
                Logger.LogError(xExceptionComCausa, xExceptionComCausa.Message);
            }
            return Task.CompletedTask;
        }

        public Versao UltimaVersao()
        {
            for (int tentativa = 1; tentativa <= TENTATIVAS; tentativa++)
            {
                try
                {
                    // .Result blocks, and a failure arrives wrapped in AggregateException, which
                    // is unwrapped below for the log.
                    return MaiorVersao(HttpClient.GetStringAsync(ServicoAtualizacaoUri).Result);
                }
                catch (Exception xException)
                {
                    var xExceptionComCausa = xException is AggregateException
                        ? xException.GetBaseException()
                        : xException;
                    Logger.LogError(xExceptionComCausa, $"Falha ao consultar a última versão (tentativa {tentativa} de {TENTATIVAS}). {xExceptionComCausa.Message}");
                    if (tentativa < TENTATIVAS)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(5 * tentativa));
                    }
                }
            }
            // Reached only after three failures; a successful download with no valid lines returns
            // null from MaiorVersao instead.
            return null;
        }

        private Versao MaiorVersao(string pConteudo)
        {
            var releases = new List<Versao>();
            foreach (var linha in pConteudo.Split('\n'))
            {
                // Strips a UTF-8 byte order mark, which would otherwise stay on the first line and
                // fail the parse.
                var mLinha = linha.Trim().TrimStart('\ufeff').Trim();
                if (mLinha.Length == 0) continue;
                try
                {
                    releases.Add(new Versao(mLinha));
                }
                catch (Exception xException)
                {
                    Logger.LogWarning($"Linha ignorada no RELEASES: '{mLinha}'. {xException.Message}");
                }
            }
            // Ordering is numeric, so 1.10 ranks above 1.9; OrderBy is stable, so among equal
            // versions the last one in the file wins.
            return releases.OrderBy(Comparavel).LastOrDefault();
        }

        private static Version Comparavel(Versao pVersao)
        {
            if (!Version.TryParse(pVersao.Numero, out var mVersao))
            {
                // Numbers that do not parse rank below every version that does.
                return new Version(0, 0, 0);
            }

            return mVersao;
        }
    }
}
