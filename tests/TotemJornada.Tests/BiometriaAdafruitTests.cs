/*
 * Exercises BiometriaAdafruit over a SensorSimulado on a fresh temporary path, one pair per test,
 * so no test sees another's library, notepad or finger. Each test enrolls templates with
 * AdicionaDigital, then calls a command and checks two things: the returned code, where 0 is
 * success and failures are compared with CodigoDeConfirmacao values, and the result the driver
 * keeps, read afterwards through getPaginaMemoria, getTemplate or getNotepad32. Tests that need a
 * finger on the sensor call ColocarDedo before the identify or capture call that waits for it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TotemJornada.Fingerprint;
using TotemJornada.Stubs;
using Xunit;
using Codigo = TotemJornada.Fingerprint.BiometriaAdafruit.CodigoDeConfirmacao;

namespace TotemJornada.Tests;

/// <summary>
/// BiometriaAdafruit against the sensor stand-in on a pseudo-terminal: each test has its own
/// stand-in and a driver already configured (port open).
/// </summary>
[Collection("pasta de trabalho")]
public sealed class BiometriaAdafruitTests : IDisposable
{
    private readonly SensorSimulado Sensor;
    private readonly BiometriaAdafruit Biometria;
    private readonly ConfiguracaoBiometria Configuracao;

    public BiometriaAdafruitTests()
    {
        // A GUID in the name gives each test its own port path in the shared temp folder.
        var aPorta = Path.Combine(Path.GetTempPath(), $"sensor-{Guid.NewGuid():N}");
        Sensor = new SensorSimulado(aPorta);
        Biometria = new BiometriaAdafruit(aPorta, 2000);
        // Called here so each test starts with the driver configured; the result is kept for the
        // first test's checks of the initial state.
        Configuracao = Biometria.ConfiguraModulo();
    }

    public void Dispose()
    {
        Biometria.Dispose();
        Sensor.Dispose();
    }

    private static byte[] Dedo(int pSemente)
    {
        // Builds a 512-byte template whose bytes are (index * 7 + seed) truncated to a byte, so
        // seed 1 gives 1, 8, 15, ...; equal seeds give equal arrays, which lets later asserts
        // compare templates by value.
        return Enumerable.Range(0, 512).Select(aIndice => (byte)(aIndice * 7 + pSemente)).ToArray();
    }

    [Fact]
    public void ConfiguraModulo_LeTamanhoDaBibliotecaEContagemDeTemplates()
    {
        Assert.Equal(115200u, Configuracao.baudRate);
        Assert.Equal(1000, Configuracao.tamanhoDaBiblioteca);
        Assert.Equal(0, Configuracao.contagemDeTemplates);
        Biometria.AdicionaDigital(5, Dedo(1));
        Biometria.AdicionaDigital(6, Dedo(2));

        // The count is read from the sensor again, so it shows the two pages just written rather
        // than the zero read at setup.
        Assert.Equal(2, Biometria.ConfiguraModulo().contagemDeTemplates);

        // With the sensor's packet-size code set to 1, configuring again must keep the baud rate
        // and leave the code at 2, so ConfiguraModulo writes the packet size back.
        Sensor.CodigoTamanhoDoPacote = 1;
        Assert.Equal(115200u, Biometria.ConfiguraModulo().baudRate);
        Assert.Equal(2, Sensor.CodigoTamanhoDoPacote);
    }

    [Fact]
    public void AdicionaDigital_BuscaPaginaEncontraAPagina()
    {
        Assert.Equal(0, Biometria.AdicionaDigital(42, Dedo(1)));
        Biometria.AdicionaDigital(43, Dedo(2));

        // BuscaPagina returns 0 on a match and leaves the matched page for getPaginaMemoria; page
        // 42 is found even with page 43 also enrolled.
        Assert.Equal(0, Biometria.BuscaPagina(Dedo(1)));
        Assert.Equal(42, Biometria.getPaginaMemoria());

        // 513 bytes never read back equal to the sensor's 512.
        Assert.Equal((byte)Codigo.TemplatesIncompativeis, Biometria.AdicionaDigital(44, Dedo(3).Append((byte)0).ToArray()));
        // The rejected 513-byte write left nothing readable at page 44.
        Assert.Equal((byte)Codigo.ErroNaLeituraDoTemplate, Biometria.BuscaDigital(44));
    }

    [Fact]
    public void BuscaDigital_DevolveOTemplateDaPagina()
    {
        Biometria.AdicionaDigital(7, Dedo(1));
        Biometria.AdicionaDigital(8, Dedo(2));

        Assert.Equal(0, Biometria.BuscaDigital(7));
        // getTemplate holds the bytes from the last BuscaDigital; getting Dedo(1) from page 7, not
        // page 8's Dedo(2), shows the page argument is used.
        Assert.Equal(Dedo(1), Biometria.getTemplate());
    }

    [Fact]
    public void ApagaDigital_RemoveOTemplateDaPagina()
    {
        Biometria.AdicionaDigital(3, Dedo(1));

        Assert.Equal(0, Biometria.ApagaDigital(3));
        // A deleted page reads back with the same error code as a page never written.
        Assert.Equal((byte)Codigo.ErroNaLeituraDoTemplate, Biometria.BuscaDigital(3));
    }

    [Fact]
    public void ApagaMemoria_EsvaziaABiblioteca()
    {
        Biometria.AdicionaDigital(1, Dedo(1));
        Biometria.AdicionaDigital(2, Dedo(2));

        Assert.Equal(0, Biometria.ApagaMemoria());
        Assert.Equal(0, Biometria.ConfiguraModulo().contagemDeTemplates);
    }

    [Fact]
    public void LeNotepad32_DevolveOs32BytesEscritosNaPagina()
    {
        var aDados = Dedo(1).Take(32).ToArray();
        Assert.Equal(0, Biometria.EscreveNoNotepad32(3, aDados));
        // Writing page 4 after page 3 checks that reading page 3 returns its own 32 bytes, not the
        // latest write.
        Biometria.EscreveNoNotepad32(4, Dedo(2).Take(32).ToArray());

        Assert.Equal(0, Biometria.LeNotepad32(3));
        Assert.Equal(aDados, Biometria.getNotepad32());

        // With corrupted replies the driver throws TimeoutException instead of returning a code.
        Sensor.RespostasCorrompidas = true;
        Assert.Throws<TimeoutException>(() => Biometria.LeNotepad32(3));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void IdentificaDigital_EncontraODedoCadastrado(bool pComBuscaAutomatica)
    {
        Biometria.AdicionaDigital(8, Dedo(2));
        Biometria.AdicionaDigital(9, Dedo(1));
        Sensor.ColocarDedo(Dedo(1));

        // Both search paths must resolve the placed Dedo(1) to page 9, not to page 8.
        Assert.Equal(0, Biometria.IdentificaDigital(5000, out _, CancellationToken.None, pComBuscaAutomatica));
        Assert.Equal(9, Biometria.getPaginaMemoria());
    }

    [Fact]
    public void IdentificaDigital_DedoNaoCadastrado_NaoEncontradoNaBiblioteca()
    {
        Biometria.AdicionaDigital(9, Dedo(1));
        Sensor.ColocarDedo(Dedo(2));

        var aResultado = Biometria.IdentificaDigital(5000, out _, CancellationToken.None, true);

        Assert.Equal((byte)Codigo.NaoEncontradoNaBiblioteca, aResultado);
    }

    [Fact]
    public async Task CapturaDigital_CadastraComDoisToquesDoMesmoDedo()
    {
        // The touches run on another task because CapturaDigital blocks: the finger goes down, is
        // lifted after 300 ms and goes down again 300 ms later, well inside the 5000 ms limit.
        var aToques = Task.Run(async () =>
        {
            Sensor.ColocarDedo(Dedo(3));
            await Task.Delay(300);
            Sensor.TirarDedo();
            await Task.Delay(300);
            Sensor.ColocarDedo(Dedo(3));
        });

        Assert.Equal(0, Biometria.CapturaDigital(5000));
        await aToques;
        Assert.Equal(Dedo(3), Biometria.getTemplate());
    }
}
