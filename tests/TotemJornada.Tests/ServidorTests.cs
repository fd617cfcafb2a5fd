/*
 * Tests Core services against the local server from Ambiente: ServicoBiometria.Sincronizar with
 * the sample people and photos, ServicoIntegracao.ValidarBiometria with a known and an unknown
 * person, and ServicoAtualizacao.ExisteAtualizacao over the server's RELEASES list. The
 * synchronisation test also owns a PastaTemporaria, because it writes TotemJornadaBiometria.bin
 * and the Fotos folder into the working folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using TotemJornada.Core;
using TotemJornada.Core.Models;
using Xunit;

namespace TotemJornada.Tests;

[Collection("pasta de trabalho")]
public class ServidorTests
{
    [Fact]
    public void Sincronizar_SalvaAsPessoasEFotosSoQuandoMudamEComASenhaCerta()
    {
        using var aPasta = new PastaTemporaria();
        using var aAmbiente = new Ambiente();
        var aServico = Ambiente.NovoServicoBiometria(aAmbiente.AppSettings);
        var aSerial = aServico.ObterNumeroSerial().ToString();

        // A first sync with nothing stored reports a change and saves both people with their
        // 512-byte templates and photos.
        Assert.True(aServico.Sincronizar(new SincronizarRequest(0, true, aSerial), Ambiente.Usuario, Ambiente.Senha, out _));
        var aSalvas = Ambiente.NovoServicoBiometria(aAmbiente.AppSettings).Listar();
        Assert.Equal(new[] { "Ana Souza", "Bruno Lima" }, aSalvas.Select(p => p.Nome).OrderBy(p => p));
        Assert.Equal(512, aSalvas[0].Biometria.Length);
        Assert.True(File.Exists(@".\Fotos\" + aSalvas.First(p => p.IdPessoa == 1).FotoPessoaSanitizada));
        Assert.True(File.Exists(@".\Fotos\" + aSalvas[0].FotoEmpresaSanitizada));

        ushort aPagina = 0;
        foreach (var aPessoa in aServico.Listar())
            aServico.DefinePagina(aPessoa, aPagina++);
        aServico.Salvar();
        // After pages are set and saved, syncing the same data reports no change, so page numbers
        // don't count as a difference.
        Assert.False(aServico.Sincronizar(new SincronizarRequest(2, false, aSerial), Ambiente.Usuario, Ambiente.Senha, out _));

        var aAntes = File.ReadAllBytes("TotemJornadaBiometria.bin");
        // A wrong password must leave the saved file byte for byte unchanged and the loaded list
        // intact.
        aServico.Sincronizar(new SincronizarRequest(0, true, aSerial), Ambiente.Usuario, "errada", out _);
        Assert.Equal(aAntes, File.ReadAllBytes("TotemJornadaBiometria.bin"));
        Assert.Equal(2, aServico.Listar().Count);

        File.Delete("TotemJornadaBiometria.bin");
        var aSemArquivo = Ambiente.NovoServicoBiometria(aAmbiente.AppSettings);
        // With the file deleted, a fresh service starts empty, so the request that reported no
        // change before now reports one.
        Assert.True(aSemArquivo.Sincronizar(new SincronizarRequest(2, false, aSerial), Ambiente.Usuario, Ambiente.Senha, out _));
        Assert.Equal(2, aSemArquivo.Listar().Count);
    }

    [Fact]
    public void ValidarBiometria_DaAMensagemDoServidorOuOsErrosJuntos()
    {
        using var aAmbiente = new Ambiente();
        var aServico = new ServicoIntegracao(aAmbiente.AppSettings, NullLogger<ServicoIntegracao>.Instance);
        var aConhecida = new TotemJornadaBiometria { IdPessoa = 2, IdBiometria = 102, Nome = "Bruno Lima", Dedo = Dedos.IndicadorDireito };
        var aDesconhecida = new TotemJornadaBiometria { IdPessoa = 99, IdBiometria = 199, Nome = "Ninguém" };

        var aSucesso = aServico.ValidarBiometria(Ambiente.Usuario, Ambiente.Senha, aConhecida);
        var aFalha = aServico.ValidarBiometria(Ambiente.Usuario, Ambiente.Senha, aDesconhecida);

        Assert.True(aSucesso.Success);
        Assert.StartsWith("Bruno Lima, batida registrada", aSucesso.Mensagem);
        Assert.Equal(2, (int)aAmbiente.Servidor.Batidas.Single().Pessoa["IdPessoa"]);
        Assert.False(aFalha.Success);
        // A rejection comes back as the server's errors joined into one message, not as an
        // exception.
        Assert.Equal("[IdPessoa, Pessoa não encontrada.]", aFalha.Mensagem);
    }

    [Fact]
    public async Task ExisteAtualizacao_DaAMaiorVersaoSoQuandoEDiferenteDaAtual()
    {
        using var aAmbiente = new Ambiente();
        var aServico = new ServicoAtualizacao(NullLogger<ServicoAtualizacao>.Instance, aAmbiente.AppSettings, null);
        var aVersoes = new List<string>();

        // The callback fires only when the current version differs from the greatest on the
        // server, so 1.10.0 is reported once.
        await aServico.ExisteAtualizacao("1.0.0", p => aVersoes.Add(p.Numero));
        await aServico.ExisteAtualizacao("1.10.0", p => aVersoes.Add(p.Numero));

        Assert.Equal(new[] { "1.10.0" }, aVersoes);
    }
}
