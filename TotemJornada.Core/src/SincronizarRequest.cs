/*
 * Immutable input to a sync: the number of records the reader holds, whether the reader is new,
 * and the serial sent with the download.
 */
namespace TotemJornada.Core
{
    public class SincronizarRequest
    {
        public SincronizarRequest(ushort pQuantidadePersistidaNoPeriferico, bool pPerifericoNovo, string pNumeroSerial)
        {
            QuantidadePersistidaNoPeriferico = pQuantidadePersistidaNoPeriferico;
            PerifericoNovo = pPerifericoNovo;
            NumeroSerial = pNumeroSerial;
        }

        public ushort QuantidadePersistidaNoPeriferico { get; }

        public bool PerifericoNovo { get; }

        public string NumeroSerial { get; }
    }
}
