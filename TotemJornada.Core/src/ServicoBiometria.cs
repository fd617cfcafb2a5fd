/*
 * Manages the local store of fingerprint records and keeps it in step with a remote API.
 * Sincronizar gets a password-grant token and downloads the records for a serial number. It
 * replaces the local store and the Fotos folder only when the reader's state or the local data
 * differ from the download. Other methods look up records by person and finger or by reader page.
 * A device serial Guid is generated once and then persisted.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using TotemJornada.Core.Models;
using TotemJornada.Core.Repositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace TotemJornada.Core
{
    public class ServicoBiometria
    {
        /// <summary>
        /// Relative to the current directory; BaixarFotos also writes to this folder through a
        /// literal path.
        /// </summary>
        private const string PASTA_FOTOS = @".\Fotos";
        private readonly string EnderecoApiBiometrias;
        private readonly string EnderecoToken;
        private readonly BiometriaRepository Repositorio;
        private readonly NumeroSerialRepository NumeroSerialRepository;
        private readonly ILogger<ServicoBiometria> Logger;

        public ServicoBiometria(AppSettings pAppSettings, ILogger<ServicoBiometria> pLogger, BiometriaRepository pRepositorio, NumeroSerialRepository pNumeroSerialRepository)
        {
            this.Logger = pLogger;
            this.Repositorio = pRepositorio;
            this.NumeroSerialRepository = pNumeroSerialRepository;
            this.EnderecoApiBiometrias = pAppSettings.ServicoBiometriaUri;
            this.EnderecoToken = pAppSettings.ServicoToken;
        }

        /// <summary>
        /// Only the in-memory record changes, so Salvar must follow to persist it. A person and
        /// finger pair that is not in the store is ignored.
        /// </summary>
        public void DefinePagina(TotemJornadaBiometria pTotemJornadaBiometria, ushort pIdPagina)
        {
            var mBiometriaAlvo = Repositorio
                .FirstOrDefault(pBiometria => pBiometria.IdPessoa == pTotemJornadaBiometria.IdPessoa &&
                                              pBiometria.Dedo == pTotemJornadaBiometria.Dedo);
            if (mBiometriaAlvo is null) return;

            mBiometriaAlvo.IdPagina = pIdPagina;
        }

        public BiometriaRepository Listar()
        {
            return Repositorio;
        }

        /// <summary>
        /// Returns null when no record holds that page; if pages repeat, the first match wins.
        /// </summary>
        public TotemJornadaBiometria ObterPorIdPagina(ushort pIdPagina)
        {
            return Repositorio
                .FirstOrDefault(pBiometria => pBiometria.IdPagina == pIdPagina);
        }

        public void Salvar()
        {
            Repositorio.SaveChanges();
        }

        /// <summary>
        /// Returns true when local data was replaced. On failure the exception is logged and handed
        /// back in pException, and the result only reports whether the reader count differs from
        /// the local count.
        /// </summary>
        public bool Sincronizar(SincronizarRequest pSincronizarRequest, string pUsuario, string pSenha, out Exception pException)
        {
            pException = null;
            try
            {
                var mList = Baixar(ObterToken(pUsuario, pSenha), pSincronizarRequest.NumeroSerial);
                // A local record that has no page yet also forces a replacement.
                var mEhDiferente = mList.EhDiferente(pSincronizarRequest) || Repositorio.Any(p => !p.IdPagina.HasValue);
                if (!mEhDiferente)
                {
                    // A local store of another size, such as one whose file was lost, also differs.
                    mEhDiferente = Repositorio.PossuiDiferencas(mList);
                }
                if (!mEhDiferente) return false;
                // The store is cleared, refilled and saved before photos are fetched; a photo
                // failure is logged inside BaixarFotos and leaves the result true.
                Repositorio.Clear();
                Repositorio.AddRange(mList);
                Repositorio.SaveChanges();
                BaixarFotos(mList);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                pException = e;
                // With a reader count of 5 and 5 local records this returns false; with 5 and 3 it
                // returns true. A null request or store yields null, which differs from any
                // number.
                var mQuantidadePersistidaNoPeriferico = pSincronizarRequest?.QuantidadePersistidaNoPeriferico;
                var mCountRepositorio = Repositorio?.Count;
                return mQuantidadePersistidaNoPeriferico != mCountRepositorio;
            }
        }

        private void ApagarFotosAntigas()
        {
            // Deletes every file in the folder, not only files this class wrote.
            foreach (var arquivoAntigo in Directory.GetFiles(PASTA_FOTOS))
            {
                File.Delete(arquivoAntigo);
            }
        }

        /// <summary>
        /// Every HTTP status is accepted and only the body is parsed, so an error body fails in
        /// deserialization and surfaces through Sincronizar's catch.
        /// </summary>
        public List<TotemJornadaBiometria> Baixar(string pToken, string pNumeroSerial)
        {
            var xClient = new RestClient(EnderecoApiBiometrias + "?pNumeroSerial=" + pNumeroSerial);
            var xRequest = new RestRequest(Method.GET);
            xRequest.AddHeader("Authorization", "Bearer " + pToken);
            var xQueryResult = xClient.Execute(xRequest).Content;
            return JsonConvert.DeserializeObject<List<TotemJornadaBiometria>>(xQueryResult);
        }

        private void BaixarFotos(IEnumerable<TotemJornadaBiometria> pBiometrias)
        {
            // Incremented before each record's downloads, so the debug log gives the 1-based
            // position of the failing record, or 0 if the folder step failed.
            var mIndice = 0;
            try
            {
                using (WebClient mWebclient = new WebClient())
                {
                    // An existing folder is emptied first, so photos of removed records do not
                    // remain.
                    if (!Directory.Exists(PASTA_FOTOS))
                    {
                        Directory.CreateDirectory(PASTA_FOTOS);
                    }
                    else
                    {
                        ApagarFotosAntigas();
                    }
                    foreach (TotemJornadaBiometria mTotemJornadaBiometria in pBiometrias)
                    {
                        mIndice++;
                        if (!string.IsNullOrEmpty(mTotemJornadaBiometria.FotoPessoa))
                        {
                            // FotoPessoa is the download address, and the file is saved under the
                            // sanitized name.
                            File.WriteAllBytes(@".\Fotos\" + mTotemJornadaBiometria.FotoPessoaSanitizada, mWebclient.DownloadData(mTotemJornadaBiometria.FotoPessoa));
                        }
                        if (!string.IsNullOrEmpty(mTotemJornadaBiometria.FotoEmpresa))
                        {
                            File.WriteAllBytes(@".\Fotos\" + mTotemJornadaBiometria.FotoEmpresaSanitizada, mWebclient.DownloadData(mTotemJornadaBiometria.FotoEmpresa));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The first failure stops all remaining downloads.
                Logger.LogDebug($"Erro download da foto índice {mIndice}");
                Logger.LogError(e, e.Message);
            }
        }

        public string ObterToken(string pEmail, string pSenha)
        {
            var url = new Uri(EnderecoToken);
            var mResponse = SolicitaToken(url, pEmail, pSenha);
            var mAnswer = JsonConvert.DeserializeObject<AuthorizationServerAnswer>(mResponse);
            // An error reported by the server becomes an exception with its description; otherwise
            // the access token is returned as given.
            if (!string.IsNullOrEmpty(mAnswer.error_description))
            {
                throw new Exception(mAnswer.error_description);
            }
            return mAnswer.access_token;
        }

        private string SolicitaToken(Uri pUriAuthorizationServer, string pEmail, string pSenha)
        {
            try
            {
                HttpResponseMessage mResponse;

                using (var httpClient = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, pUriAuthorizationServer);

                    var keyValues = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("username", pEmail),
                        new KeyValuePair<string, string>("password", pSenha)
                    };
                    var content = new FormUrlEncodedContent(keyValues);

                    request.Content = content;

                    // The response is read whatever its status; error replies are handled in
                    // ObterToken through error_description.
                    mResponse = httpClient.SendAsync(request).Result;


                }

                // By default SendAsync buffers the whole body, so the content can still be read
                // after the client is disposed.
                return mResponse.Content.ReadAsStringAsync().Result;
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                throw;
            }
        }

        public Guid ObterNumeroSerial()
        {
            try
            {
                // Returns the stored Guid when there is one, or else creates and stores a new one;
                // the finally saves in both cases.
                return NumeroSerialRepository.Count > 0
                    ? NumeroSerialRepository.FirstOrDefault()
                    : NumeroSerialAtualizar(Guid.NewGuid());
            }
            finally
            {
                NumeroSerialRepository.SaveChanges();
            }
        }

        public Guid NumeroSerialAtualizar(Guid pNumeroSerial)
        {
            try
            {
                // Clearing first leaves only the given Guid in the repository.
                if (NumeroSerialRepository.Count > 0)
                {
                    NumeroSerialRepository.Clear();
                }
                NumeroSerialRepository.Add(pNumeroSerial);
                return pNumeroSerial;
            }
            finally
            {
                NumeroSerialRepository.SaveChanges();
            }
        }
    }
}
