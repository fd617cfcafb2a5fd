/*
 * Carries timing values and service addresses. ServicoDisponibilidadeInternet reads its fields on
 * every check, while the other services copy the addresses in their constructors.
 */
namespace TotemJornada.Core
{
    public class AppSettings
    {
        public int BiometriaLockMilissegundos { get; set; }

        public int BiometriaMilissegundosLeitura { get; set; }

        public int SegundosEntreBatidas { get; set; }

        public int PalavrasPorMinutoLeitura { get; set; }

        public int SegundosEntreSincronizacao { get; set; }

        public int SegundosEntreReconexao { get; set; }

        public int SegundosEntreVerificacaoInternet { get; set; }

        /// <summary>
        /// Multiplied by 1000 to give the ping timeout in milliseconds.
        /// </summary>
        public int SegundosTimoutVerificacaoInternet { get; set; }

        public bool ServicoDisponibilidadeInternetHabilitado { get; set; }

        /// <summary>
        /// Its host is also the target of the internet-availability ping.
        /// </summary>
        public string ServicoAtualizacaoUri { get; set; }

        public string ServicoBiometriaUri { get; set; }

        /// <summary>
        /// Used as the address of the password-grant token endpoint for biometric downloads.
        /// </summary>
        public string ServicoToken { get; set; }

        public string ServicoIntegracaoUri { get; set; }

        public string ServicoIntegracaoTokenUri { get; set; }
    }
}
