// Stand-in for the fingerprint sensor: it plays the sensor on a pseudo-terminal so that
// BiometriaAdafruit can be run and tested without one. It is not real hardware: a finger is a
// 512-byte template, and the image and the features taken from it are those same bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace TotemJornada.Stubs;

public sealed unsafe class SensorSimulado : IDisposable
{
    private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;
    private const int TAMANHO_BIBLIOTECA = 1000, TAMANHO_TEMPLATE = 512, TAMANHO_BLOCO = 128, BLOCOS_DE_IMAGEM = 288;
    private const byte COMANDO = 0x01, DADOS = 0x02, ACK = 0x07, FIM_DOS_DADOS = 0x08;
    private const uint SENHA = 0;

    private readonly int Mestre;
    private readonly string Porta;
    private readonly string Escravo;
    private readonly Thread Servico;
    private readonly byte[] Lido = new byte[4096];
    private int Posicao, Tamanho;
    private volatile bool Encerrado;
    private volatile byte[] Dedo;

    private readonly Dictionary<int, byte[]> Biblioteca = new();
    private readonly byte[][] Buffers = { new byte[TAMANHO_TEMPLATE], new byte[TAMANHO_TEMPLATE] };
    private readonly byte[][] Notepad = Enumerable.Range(0, 16).Select(i => new byte[32]).ToArray();
    // Parameter number -> value: 4 baud multiple N (x 9600), 5 security level, 6 packet-size code (2 = 128 bytes).
    private readonly Dictionary<byte, byte> Parametros = new() { [4] = 12, [5] = 3, [6] = 2 };
    private byte[] Imagem;

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Eventos; public short Retornados; }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int pFlags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int pFd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int pFd);
    [DllImport("libc")] private static extern IntPtr ptsname(int pFd);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int pFd, byte* pDados, nint pTamanho);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int pFd, byte* pDados, nint pTamanho);
    [DllImport("libc")] private static extern int close(int pFd);
    [DllImport("libc")] private static extern int poll(ref PollFd pFds, uint pQuantidade, int pTimeoutMs);

    /// <summary>
    /// Opens a pseudo-terminal, points the link pPorta at its slave (replacing an existing link) and
    /// answers frames on a background thread.
    /// </summary>
    public SensorSimulado(string pPorta)
    {
        Mestre = posix_openpt(O_RDWR | O_NOCTTY);
        if (Mestre < 0 || grantpt(Mestre) != 0 || unlockpt(Mestre) != 0)
        {
            throw new IOException($"posix_openpt/grantpt/unlockpt falhou: errno {Marshal.GetLastPInvokeError()}");
        }
        Porta = pPorta;
        Escravo = Marshal.PtrToStringAnsi(ptsname(Mestre));
        if (new FileInfo(Porta).LinkTarget != null)
        {
            File.Delete(Porta);
        }
        File.CreateSymbolicLink(Porta, Escravo);
        Servico = new Thread(Servir) { IsBackground = true, Name = "SensorSimulado " + Porta };
        Servico.Start();
    }

    public void ColocarDedo(byte[] pTemplate)
    {
        if (pTemplate.Length != TAMANHO_TEMPLATE)
        {
            throw new ArgumentException($"um dedo tem {TAMANHO_TEMPLATE} bytes, não {pTemplate.Length}");
        }
        Dedo = (byte[])pTemplate.Clone();
    }

    public void TirarDedo()
    {
        Dedo = null;
    }

    /// <summary>
    /// A sensor switched off keeps its port but answers nothing, as one that lost power behind its
    /// serial adapter.
    /// </summary>
    public bool Desligado { get; set; }

    /// <summary>
    /// Replies leave with a wrong checksum, as over a noisy line.
    /// </summary>
    public bool RespostasCorrompidas { get; set; }

    /// <summary>
    /// The packet-size code the sensor reports and takes (0 to 3: 32, 64, 128 or 256 bytes).
    /// </summary>
    public byte CodigoTamanhoDoPacote
    {
        get => Parametros[6];
        set => Parametros[6] = value;
    }

    /// <summary>
    /// Closes the master, so a driver holding the port loses the sensor, and removes the link if it
    /// still points at this stand-in.
    /// </summary>
    public void Dispose()
    {
        if (Encerrado)
        {
            return;
        }
        Encerrado = true;
        Servico.Join(2000);
        close(Mestre);
        if (new FileInfo(Porta).LinkTarget == Escravo)
        {
            File.Delete(Porta);
        }
    }

    private void Servir()
    {
        while (!Encerrado)
        {
            try
            {
                var (aTipo, aDados, aSomaCorreta) = LerQuadro();
                if (aTipo == COMANDO && !Desligado)
                {
                    Tratar(aDados, aSomaCorreta);
                }
            }
            catch (EndOfStreamException)
            {
                // No one holds the slave (the port is closed or not yet opened): drop the half frame.
                Thread.Sleep(20);
            }
        }
    }

    // Next byte from the host. Throws EndOfStreamException on EIO (no one holds the slave) and once the
    // stand-in is disposed.
    private byte LerByte()
    {
        while (Posicao == Tamanho)
        {
            var aPoll = new PollFd { Fd = Mestre, Eventos = POLLIN };
            if (Encerrado)
            {
                throw new EndOfStreamException();
            }
            if (poll(ref aPoll, 1, 50) > 0)
            {
                fixed (byte* aPonteiro = Lido)
                {
                    (Posicao, Tamanho) = (0, Math.Max(0, (int)read(Mestre, aPonteiro, Lido.Length)));
                }
                if (Tamanho == 0)
                {
                    throw new EndOfStreamException();
                }
            }
        }
        return Lido[Posicao++];
    }

    // Header 0xEF 0x01, address, type, length (payload + 2), payload, checksum of type, length and
    // payload.
    private (byte Tipo, byte[] Dados, bool SomaCorreta) LerQuadro()
    {
        while (LerByte() != 0xEF || LerByte() != 0x01)
        {
        }
        var aPrefixo = Enumerable.Range(0, 7).Select(i => LerByte()).ToArray();
        var aTamanho = aPrefixo[5] << 8 | aPrefixo[6];
        var aDados = Enumerable.Range(0, Math.Max(aTamanho - 2, 0)).Select(i => LerByte()).ToArray();
        var aSoma = aTamanho >= 2 ? LerByte() << 8 | LerByte() : -1;
        return (aPrefixo[4], aDados, aSoma == (Somar(aPrefixo[4], aTamanho, aDados) & 0xFFFF));
    }

    private void Tratar(byte[] pDados, bool pSomaCorreta)
    {
        var aResultado = Array.Empty<byte>();
        Action aDepois = null;
        int aCodigo;
        try
        {
            aCodigo = pSomaCorreta && pDados.Length > 0 ? Executar(pDados, ref aResultado, ref aDepois) : 0x01;
        }
        catch (IndexOutOfRangeException)
        {
            aCodigo = 0x01; // a command shorter than its parameters
        }
        // The driver reads fixed indexes of each reply, so a failure is as long as a success.
        var aResposta = new byte[pDados.FirstOrDefault() switch { 0x0F => 17, 0x19 => 33, 0x04 or 0x34 => 5, 0x1D => 3, _ => 1 }];
        aResposta[0] = (byte)aCodigo;
        aResultado.Take(aCodigo == 0 ? aResposta.Length - 1 : 0).ToArray().CopyTo(aResposta, 1);
        Enviar(ACK, aResposta);
        if (aCodigo == 0)
        {
            aDepois?.Invoke();
        }
    }

    // Runs one command and returns its confirmation code. pResultado follows the code in the ack and
    // pDepois runs after the ack (the frames of a template or an image).
    private int Executar(byte[] pDados, ref byte[] pResultado, ref Action pDepois)
    {
        var aPagina = pDados.Length >= 4 ? (int)Numero(pDados, 2, 2) : 0;
        var aBuffer = pDados.Length >= 2 && pDados[1] == 1 ? 0 : 1; // buffer id 1, anything else is buffer 2
        switch (pDados[0])
        {
            case 0x13: // VERIFICAR_SENHA
                return pDados.Length >= 5 && Numero(pDados, 1, 4) == SENHA ? 0x00 : 0x13;
            case 0x0F: // LER_PARAMETROS: status, system id, library size, security level, address, packet-size code, baud N
                pResultado = new byte[] { 0, 0, 0, 0, TAMANHO_BIBLIOTECA >> 8, TAMANHO_BIBLIOTECA & 0xFF, 0, Parametros[5], 0xFF, 0xFF, 0xFF, 0xFF, 0, Parametros[6], 0, Parametros[4] };
                return 0x00;
            case 0x0E: // ENVIAR_PARAMETROS: 4 baud N 1..12, 5 security level 1..5, 6 packet-size code 0..3
                var aValido = pDados[2] <= (pDados[1] switch { 4 => 12, 5 => 5, 6 => 3, _ => -1 }) && pDados[2] >= (pDados[1] == 6 ? 0 : 1);
                return aValido ? Feito(() => Parametros[pDados[1]] = pDados[2]) : 0x1A;
            case 0x01: // CAPTURAR_IMAGEM
                return Capturar() ? 0x00 : 0x02;
            case 0x02: // GERAR_CARACTERISTICAS: the features of the image are its bytes
                return Imagem == null ? 0x15 : Feito(() => Buffers[aBuffer] = (byte[])Imagem.Clone());
            case 0x05: // GERAR_TEMPLATE: two samples of one finger are equal byte for byte
                return Buffers[0].SequenceEqual(Buffers[1]) ? 0x00 : 0x0A;
            case 0x06: // ARMAZENAR_NA_MEMORIA: buffer, page
                return aPagina >= TAMANHO_BIBLIOTECA ? 0x0B : Feito(() => Biblioteca[aPagina] = (byte[])Buffers[aBuffer].Clone());
            case 0x07: // CARREGAR_DA_MEMORIA: buffer, page
                var aExiste = Biblioteca.TryGetValue(aPagina, out var aGuardado);
                return aPagina >= TAMANHO_BIBLIOTECA ? 0x0B : aExiste ? Feito(() => Buffers[aBuffer] = (byte[])aGuardado.Clone()) : 0x0C;
            case 0x08: // ENVIAR_TEMPLATE
                var aTemplate = Buffers[aBuffer];
                pDepois = () => EnviarBlocos(aTemplate);
                return 0x00;
            case 0x09: // RECEBER_TEMPLATE: four 128-byte frames from the host
                pDepois = () => Buffers[aBuffer] = Enumerable.Range(0, 4).SelectMany(i => LerQuadro().Dados.Take(TAMANHO_BLOCO)).Concat(new byte[TAMANHO_TEMPLATE]).Take(TAMANHO_TEMPLATE).ToArray();
                return 0x00;
            case 0x0A: // ENVIAR_IMAGEM: 288 frames of the finger's bytes over and over
                var aImagem = Imagem;
                pDepois = () => EnviarBlocos(Enumerable.Range(0, BLOCOS_DE_IMAGEM * TAMANHO_BLOCO).Select(i => aImagem[i % aImagem.Length]).ToArray());
                return aImagem == null ? 0x0F : 0x00;
            case 0x04: // BUSCAR_TEMPLATE: buffer, start page, page count
                return Buscar(Buffers[aBuffer], aPagina, (int)Numero(pDados, 4, 2), ref pResultado);
            case 0x34: // BUSCA_AUTOMATICA: capture, features into buffer 1, search the whole library
                return Capturar() ? Buscar(Buffers[0] = (byte[])Imagem.Clone(), 0, TAMANHO_BIBLIOTECA, ref pResultado) : 0x02;
            case 0x0C: // DELETAR_TEMPLATE: page, count
                var (aInicio, aQuantidade) = ((int)Numero(pDados, 1, 2), (int)Numero(pDados, 3, 2));
                var aDentro = pDados.Length >= 5 && aInicio + aQuantidade <= TAMANHO_BIBLIOTECA;
                return aDentro ? Feito(() => Enumerable.Range(aInicio, aQuantidade).ToList().ForEach(i => Biblioteca.Remove(i))) : 0x10;
            case 0x0D: // DELETAR_BIBLIOTECA
                return Feito(Biblioteca.Clear);
            case 0x18: // ESCREVER_NOTEPAD: page 0..15, 32 bytes
                var aCabe = pDados[1] < Notepad.Length && pDados.Length >= 34;
                return aCabe ? Feito(() => Notepad[pDados[1]] = pDados.Skip(2).Take(32).ToArray()) : 0x18;
            case 0x19: // LER_NOTEPAD
                pResultado = pDados[1] < Notepad.Length ? Notepad[pDados[1]] : pResultado;
                return pDados[1] < Notepad.Length ? 0x00 : 0x0B;
            case 0x1D: // CONTAR_TEMPLATES
                pResultado = new[] { (byte)(Biblioteca.Count >> 8), (byte)Biblioteca.Count };
                return 0x00;
            default:
                return 0x01;
        }
    }

    // A capture takes time on the real sensor, so polling loops in the driver do not spin.
    private bool Capturar()
    {
        Thread.Sleep(20);
        Imagem = (byte[])Dedo?.Clone();
        return Imagem != null;
    }

    private int Buscar(byte[] pTemplate, int pInicio, int pQuantidade, ref byte[] pResultado)
    {
        var aPagina = Biblioteca.Keys.Where(aChave => aChave >= pInicio && aChave < pInicio + pQuantidade).OrderBy(aChave => aChave)
            .FirstOrDefault(aChave => Biblioteca[aChave].SequenceEqual(pTemplate), -1);
        pResultado = new byte[] { (byte)(aPagina >> 8), (byte)aPagina, 0, 100 }; // page, fixed score
        return aPagina < 0 ? 0x09 : 0x00;
    }

    private static int Feito(Action pAcao)
    {
        pAcao();
        return 0x00;
    }

    private static uint Numero(byte[] pDados, int pInicio, int pTamanho)
    {
        return pDados.Skip(pInicio).Take(pTamanho).Aggregate(0u, (aTotal, aByte) => aTotal << 8 | aByte);
    }

    private static int Somar(byte pTipo, int pTamanho, byte[] pDados)
    {
        return pTipo + (pTamanho >> 8 & 0xFF) + (pTamanho & 0xFF) + pDados.Sum(aByte => (int)aByte);
    }

    // pDados in 128-byte frames: data frames, the last one end-of-data.
    private void EnviarBlocos(byte[] pDados)
    {
        for (var aBloco = 0; aBloco < pDados.Length / TAMANHO_BLOCO; aBloco++)
        {
            Enviar(aBloco == pDados.Length / TAMANHO_BLOCO - 1 ? FIM_DOS_DADOS : DADOS, pDados.Skip(aBloco * TAMANHO_BLOCO).Take(TAMANHO_BLOCO).ToArray());
        }
    }

    private void Enviar(byte pTipo, byte[] pDados)
    {
        var aTamanho = pDados.Length + 2;
        var aSoma = Somar(pTipo, aTamanho, pDados) + (RespostasCorrompidas ? 1 : 0);
        var aQuadro = new byte[] { 0xEF, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, pTipo, (byte)(aTamanho >> 8), (byte)aTamanho }
            .Concat(pDados).Concat(new[] { (byte)(aSoma >> 8), (byte)aSoma }).ToArray();
        fixed (byte* aPonteiro = aQuadro)
        {
            for (nint aEscritos = 0, aVez = 1; aEscritos < aQuadro.Length && aVez > 0; aEscritos += aVez)
            {
                aVez = write(Mestre, aPonteiro + aEscritos, aQuadro.Length - aEscritos); // EIO: the port was closed
            }
        }
    }
}
