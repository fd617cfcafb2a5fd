/*
 * Covers Core pieces that need no server: parsing serial-port descriptions and RELEASES lines, the
 * file-backed BiometriaRepository and NumeroSerialRepository, and the change event of
 * ServicoDisponibilidadeInternet. Each repository test creates a PastaTemporaria, so its files
 * land in a fresh working folder that is removed afterwards; that is why RepositorioTests joins
 * the "pasta de trabalho" collection. Persistence is checked by building a second repository or
 * service over the same folder and comparing what it reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using TotemJornada.Core;
using TotemJornada.Core.Models;
using TotemJornada.Core.Repositories;
using Xunit;

namespace TotemJornada.Tests;

public class SerialTests
{
    [Fact]
    public void Serial_SeparaAPortaMoveONomeERenomeiaSiliconLabs()
    {
        // The port in parentheses moves to the front of the name; a Silicon Labs bridge also has
        // its name replaced, and text with no port gives an empty port and comes back unchanged.
        var aSerial = new Serial("USB Serial Device (COM3)");
        var aSilicon = new Serial("Silicon Labs CP210x USB to UART Bridge (COM12)");
        var aSemPorta = "Bluetooth Device".SanitizarSerial(out var aPorta);

        Assert.Equal(("COM3", "(COM3) USB Serial Device"), (aSerial.Porta, aSerial.Nome));
        Assert.Equal(("COM12", "(COM12) Porta sugerida"), (aSilicon.Porta, aSilicon.Nome));
        Assert.Equal(("", "Bluetooth Device"), (aPorta, aSemPorta));
    }

    [Fact]
    public void Versao_LeALinhaDoReleasesEPedeTresPartes()
    {
        // A RELEASES line is hash, file name and size separated by spaces; Numero comes from the
        // file name, here 1.10.2 out of TotemJornada-1.10.2-full.nupkg.
        var aVersao = new Versao("ABCDEF TotemJornada-1.10.2-full.nupkg 1234");

        Assert.Equal(("ABCDEF", "TotemJornada-1.10.2-full.nupkg", "1.10.2", "1234"), (aVersao.HashCode, aVersao.Arquivo, aVersao.Numero, aVersao.Tamanho));
        // With only two parts the constructor throws a plain Exception, which Assert.Throws
        // matches by exact type.
        Assert.Throws<Exception>(() => new Versao("ABCDEF TotemJornada-1.10.2-full.nupkg"));
    }
}

[Collection("pasta de trabalho")]
public class RepositorioTests
{
    private static BiometriaRepository NovoRepositorio() => new(NullLogger<BiometriaRepository>.Instance);

    /// <summary>
    /// IdBiometria is IdPessoa plus 10 and the last template byte is IdPessoa, so Pessoa(1) and
    /// Pessoa(2) differ in both, while two calls with the same arguments build equal records.
    /// </summary>
    private static TotemJornadaBiometria Pessoa(int pIdPessoa, Dedos pDedo = Dedos.PolegarDireito) => new()
    {
        IdBiometria = 10 + pIdPessoa, IdPessoa = pIdPessoa, Dedo = pDedo, Nome = $"Pessoa {pIdPessoa}", Biometria = new byte[] { 1, 2, (byte)pIdPessoa },
    };

    [Fact]
    public void BiometriaRepository_ReleOQueOUltimoSalvou()
    {
        using var aPasta = new PastaTemporaria();
        var aRepositorio = NovoRepositorio();
        aRepositorio.AddRange(new[] { Pessoa(1), Pessoa(2) });
        // The page is set after AddRange and before SaveChanges, so a later edit must still be
        // saved.
        aRepositorio[1].IdPagina = 7;
        aRepositorio.SaveChanges();

        var aRelido = NovoRepositorio();

        Assert.Equal(new[] { 1, 2 }, aRelido.Select(p => p.IdPessoa));
        Assert.Equal((ushort?)7, aRelido[1].IdPagina);
        Assert.True(aRelido[1].EhIgual(aRepositorio[1]));
    }

    [Fact]
    public void BiometriaRepository_ArquivoAusenteOuQuebradoDaListaVazia()
    {
        using var aPasta = new PastaTemporaria();
        Assert.Empty(NovoRepositorio());

        // The file the repository loads from; unreadable content must give an empty list rather
        // than an exception.
        File.WriteAllText("TotemJornadaBiometria.bin", "isto não é uma lista");
        Assert.Empty(NovoRepositorio());
    }

    [Fact]
    public void PossuiDiferencas_IgnoraOrdemEPaginaMasNaoConteudoNemQuantidade()
    {
        using var aPasta = new PastaTemporaria();
        var aRepositorio = NovoRepositorio();
        aRepositorio.AddRange(new[] { Pessoa(1), Pessoa(1, Dedos.IndicadorDireito), Pessoa(2) });
        // Page 3 is set only on the stored copy and the compared list is in another order, yet no
        // difference may be reported.
        aRepositorio[0].IdPagina = 3;

        var aMesmos = new List<TotemJornadaBiometria> { Pessoa(2), Pessoa(1, Dedos.IndicadorDireito), Pessoa(1) };
        var aOutroTemplate = new List<TotemJornadaBiometria> { Pessoa(2), Pessoa(1, Dedos.IndicadorDireito), Pessoa(1) };
        aOutroTemplate[2].Biometria = new byte[] { 9, 9, 9 };

        Assert.False(aRepositorio.PossuiDiferencas(aMesmos));
        Assert.True(aRepositorio.PossuiDiferencas(aOutroTemplate));
        // Dropping one entry counts as a difference even though the rest match.
        Assert.True(aRepositorio.PossuiDiferencas(aMesmos.Take(2).ToList()));
    }

    [Fact]
    public void NumeroSerial_EOMesmoDepoisDeRecarregarEAtualizarOSubstitui()
    {
        using var aPasta = new PastaTemporaria();
        // Each call builds a new service over the same folder, so equal serials show the value is
        // stored, not made anew.
        var aSerial = Ambiente.NovoServicoBiometria(new AppSettings()).ObterNumeroSerial();

        Assert.Equal(aSerial, Ambiente.NovoServicoBiometria(new AppSettings()).ObterNumeroSerial());

        var aNovo = Guid.NewGuid();
        Ambiente.NovoServicoBiometria(new AppSettings()).NumeroSerialAtualizar(aNovo);
        // The repository then holds only the new GUID, so the old serial is replaced rather than
        // kept alongside it.
        Assert.Equal(new[] { aNovo }, new NumeroSerialRepository(NullLogger<NumeroSerialRepository>.Instance));
    }
}

public class ServicoDisponibilidadeInternetTests
{
    [Theory]
    [InlineData("http://localhost/RELEASES", true)]
    [InlineData("http://host-que-nao-existe.invalid/RELEASES", false)]
    public void OnChanged_DizSeOHostDoServicoDeAtualizacaoResponde(string pUri, bool pConectado)
    {
        // The check targets the host of ServicoAtualizacaoUri; a .invalid name can never resolve,
        // and the 2-second timeout bounds each attempt.
        var aAppSettings = new AppSettings { ServicoAtualizacaoUri = pUri, SegundosEntreVerificacaoInternet = 60, SegundosTimoutVerificacaoInternet = 2 };
        var aServico = new ServicoDisponibilidadeInternet(aAppSettings, NullLogger<ServicoDisponibilidadeInternet>.Instance);
        var aMudancas = new List<bool>();
        using var aAvisado = new ManualResetEventSlim();
        aServico.OnChanged += pConectado =>
        {
            aMudancas.Add(pConectado);
            aAvisado.Set();
        };

        // StartAsync is not awaited; the test waits up to 30 s for the first OnChanged instead.
        aServico.StartAsync(CancellationToken.None);

        Assert.True(aAvisado.Wait(TimeSpan.FromSeconds(30)));
        aServico.Stop();
        // Exactly one notification with the expected state; the 60-second interval keeps a second
        // check from running before Stop.
        Assert.Equal(new[] { pConectado }, aMudancas);
    }
}
