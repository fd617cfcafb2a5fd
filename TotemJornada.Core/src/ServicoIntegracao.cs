/*
 * Sends a fingerprint record to an integration endpoint and returns the service's reply.
 * ValidarBiometria maps the record to its integration shape with AutoMapper and makes up to three
 * attempts. Each attempt gets a new token from TokenUri with the user and password, then posts the
 * record as JSON with that token. The first reply that is read ends the loop, and after the third
 * failure the exception is rethrown.
 */
using Microsoft.Extensions.Logging;
using AutoMapper;
using Newtonsoft.Json;
using System;
using TotemJornada.Core.Models;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;

namespace TotemJornada.Core
{
    public class ServicoIntegracao
    {
        public class AutenticarResponse
        {
            public string user { get; set; }
            public string token { get; set; }
        }

        public class ValidarBiometriaResponse
        {
            public bool Success { get; set; }
            public string Data { get; set; }
            public IEnumerable<KeyValuePair<string, string>> Errors { get; set; }

            public string Mensagem
            {
                get
                {
                    // On failure the error pairs are joined with commas, each shown as [key,
                    // value] by KeyValuePair's ToString.
                    return Success ? this.Data : string.Join(",", this.Errors);
                }
            }
        }

        public readonly string TokenUri;
        public readonly string IntegracaoUri;
        private readonly ILogger<ServicoIntegracao> Logger;
        private readonly IMapper Mapper;

        public ServicoIntegracao(AppSettings pAppSettings, ILogger<ServicoIntegracao> pLogger)
        {
            this.Logger = pLogger;
            this.TokenUri = pAppSettings.ServicoIntegracaoTokenUri;
            this.IntegracaoUri = pAppSettings.ServicoIntegracaoUri;
            var config = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<TotemJornadaBiometria, TotemJornadaBiometriaIntegracao>();
            });

            // Throws at construction if any member of the integration type has no matching source
            // member.
            config.AssertConfigurationIsValid();
            Mapper = config.CreateMapper();
        }

        public ValidarBiometriaResponse ValidarBiometria(string pUsuario, string pSenha, TotemJornadaBiometria pBiometria)
        {
            // Counts down 3, 2, 1, so 4 - mTentativa logs the attempts as 1/3, 2/3 and 3/3.
            int mTentativa = 3;
            var xResposta = new ValidarBiometriaResponse();
            var xBiometria = Mapper.Map<TotemJornadaBiometriaIntegracao>(pBiometria);
            while (mTentativa > 0)
            {
                try
                {
                    Logger.LogInformation($"Enviando evento para {IntegracaoUri} (tentativa {(4 - mTentativa)}/3)");
                    using (var xHttpClient = new HttpClient())
                    {
                        using (var xHttpRequestMessage = new HttpRequestMessage(new HttpMethod("POST"), IntegracaoUri))
                        {
                            // A token is requested on every attempt, so a token failure also uses
                            // up an attempt.
                            xHttpRequestMessage.Headers.TryAddWithoutValidation("Authorization", $"Bearer {ObterToken(pUsuario, pSenha)}");
                            xHttpRequestMessage.Content = new StringContent(JsonConvert.SerializeObject(xBiometria), Encoding.UTF8, "application/json");

                            var xHttpResponseMessage = xHttpClient.SendAsync(xHttpRequestMessage).Result;
                            // Every status code is accepted and its body deserialized; only
                            // exceptions cause a retry.
                            xResposta = JsonConvert.DeserializeObject<ValidarBiometriaResponse>(xHttpResponseMessage.Content.ReadAsStringAsync().Result);

                            Logger.LogInformation($"Evento registrado com sucesso. Status: {xHttpResponseMessage.StatusCode}");
                            mTentativa = 0;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError(e, $"[{pBiometria.Dedo}]{e.Message}");
                    mTentativa--;
                    if (mTentativa <= 0)
                    {
                        // A bare throw keeps the original stack trace.
                        throw;
                    }
                }
            }
            return xResposta;
        }

        private string ObterToken(string pUsuario, string pSenha)
        {
            using (var xHttpClient = new HttpClient())
            {
                using (var xHttpRequestMessage = new HttpRequestMessage(new HttpMethod("POST"), TokenUri))
                {
                    xHttpRequestMessage.Headers.TryAddWithoutValidation("Accept", "application/json");
                    // The credentials go as multipart form fields, unlike the URL-encoded form
                    // that ServicoBiometria sends.
                    var multiContent = new MultipartFormDataContent()
                    {
                        { new StringContent(pUsuario), "username" },
                        { new StringContent(pSenha), "password" },
                    };
                    xHttpRequestMessage.Content = multiContent;
                    var xHttpResponseMessage = xHttpClient.SendAsync(xHttpRequestMessage).Result;
                    // Only the token field is read; a reply without it gives null, which becomes a
                    // "Bearer " header with no token.
                    return JsonConvert.DeserializeObject<AutenticarResponse>(xHttpResponseMessage.Content.ReadAsStringAsync().Result).token;
                }
            }
        }
    }
}
