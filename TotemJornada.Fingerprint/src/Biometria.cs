/*
 * Declares the interface for a biometric module reached through a SerialPort, along with a struct
 * of its configuration values; most operations return a single byte.
 */
using System.IO.Ports;
using System.Threading;

namespace TotemJornada.Fingerprint
{
    public interface Biometria
    {
        void Dispose();
        ConfiguracaoBiometria ConfiguraModulo();
        byte CapturaDigital(long timeoutMs);
        /// <summary>
        /// The bitmap comes back through the out parameter, and the CancellationToken lets a caller
        /// stop the wait. Omitting comBuscaAutomatica passes true.
        /// </summary>
        byte IdentificaDigital(long timeoutMs, out byte[] pBitmap, CancellationToken pToken, bool comBuscaAutomatica = true);
        byte AdicionaDigital(ushort paginaMemoria, byte[] template);
        byte BuscaPagina(byte[] template);
        byte BuscaDigital(ushort paginaMemoria);
        byte ApagaDigital(ushort paginaMemoria);
        byte ApagaMemoria();
        byte EscreveNoNotepad32(byte paginaNotePad, byte[] dado);
        byte LeNotepad32(byte paginaNotePad);
        byte[] getTemplate();
        byte[] getNotepad32();
        ushort getPaginaMemoria();
        ushort getConfianca();
        SerialPort SerialPort { get; }
    }
    /// <summary>
    /// Value type with public mutable fields, so assigning it copies every field.
    /// </summary>
    public struct ConfiguracaoBiometria
    {
        public uint baudRate;
        public byte nivelDeSeguranca;
        public ushort tamanhoDoPacote;
        public ushort contagemDeTemplates;
        public ushort tamanhoDaBiblioteca;
    }
}
