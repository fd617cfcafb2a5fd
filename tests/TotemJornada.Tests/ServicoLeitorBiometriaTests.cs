/*
 * Runs ServicoLeitorBiometria end to end: the local server from Ambiente, a SensorSimulado on a
 * port path inside the test's temporary folder, and the real ServicoBiometria and
 * ServicoIntegracao. The reader's OnBatida and OnStatus events feed blocking collections, so each
 * assertion waits up to 30 s for the next event instead of polling. Templates for the named people
 * come from the sample pessoas.json, so a touch by Ana Souza matches what the reader synchronised.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using TotemJornada.Core;
using TotemJornada.Core.Models;
using TotemJornada.Core.Repositories;
using TotemJornada.Desktop;
using TotemJornada.Stubs;
using Xunit;

namespace TotemJornada.Tests;

[Collection("pasta de trabalho")]
public sealed class ServicoLeitorBiometriaTests : IDisposable
{
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Field initialisers run in order, so the temporary folder is already the working folder when
    /// Ambiente starts.
    /// </summary>
    private readonly PastaTemporaria Pasta = new();
    private readonly Ambiente Ambiente = new();
    private readonly BlockingCollection<(TotemJornadaBiometria Pessoa, ServicoIntegracao.ValidarBiometriaResponse Resposta)> Batidas = new();
    private readonly BlockingCollection<BiometriaAdafruitStatus> Status = new();
    private readonly List<SensorSimulado> Sensores = new();
    private readonly ServicoLeitorBiometria Leitor;

    public ServicoLeitorBiometriaTests()
    {
        Porta = Path.Combine(Pasta.Caminho, "ttyTotem");
        var aCredenciais = new Dictionary<string, string>
        {
            [nameof(Configuracoes.Usuario)] = Ambiente.Usuario,
            [nameof(Configuracoes.Senha)] = Ambiente.Senha,
            [nameof(Configuracoes.UsuarioIntegracao)] = Ambiente.Usuario,
            [nameof(Configuracoes.SenhaIntegracao)] = Ambiente.Senha,
        };
        // The port is passed as a function returning Porta; the replacement sensor in the
        // reconnect test is created at that same path.
        Leitor = new ServicoLeitorBiometria(Ambiente.AppSettings, NullLogger<ServicoLeitorBiometria>.Instance, Ambiente.NovoServicoBiometria(Ambiente.AppSettings),
            new ServicoIntegracao(Ambiente.AppSettings, NullLogger<ServicoIntegracao>.Instance), aCredenciais, () => Porta);
        Leitor.OnBatida += (pPessoa, pResposta) => Batidas.Add((pPessoa, pResposta));
        Leitor.OnStatus += pStatus => Status.Add(pStatus);
    }

    private string Porta { get; }

    /// <summary>
    /// Sensors are disposed only after the reader stops: a port that hangs up under .NET's serial
    /// driver on Linux can block a write, and then the close, for ever.
    /// </summary>
    private SensorSimulado NovoSensor()
    {
        Sensores.Add(new SensorSimulado(Porta));
        return Sensores[^1];
    }

    private static byte[] Dedo(string pNome)
    {
        var aPessoas = JsonNode.Parse(File.ReadAllText(Path.Combine(Ambiente.PastaDados, "pessoas.json"))).AsArray();
        // Finds the person by Nome and decodes the Base64 Biometria field; Single throws if the
        // name is missing or repeated.
        return Convert.FromBase64String((string)aPessoas.Single(p => (string)p["Nome"] == pNome)["Biometria"]);
    }

    private void BaterPonto(SensorSimulado pSensor, string pNome)
    {
        // Waits for the batida, checks it is this person and that the server accepted it, then
        // lifts the finger so the next touch counts as a new one.
        pSensor.ColocarDedo(Dedo(pNome));
        Assert.True(Batidas.TryTake(out var aBatida, Espera));
        Assert.Equal(pNome, aBatida.Pessoa.Nome);
        Assert.True(aBatida.Resposta.Success);
        Assert.StartsWith($"{pNome}, batida registrada", aBatida.Resposta.Mensagem);
        pSensor.TirarDedo();
    }

    [Fact]
    public void Leitor_CarregaASensorVazioBateOPontoEAvisaPessoaNaoEncontrada()
    {
        var aSensor = NovoSensor();
        Leitor.Iniciar();

        BaterPonto(aSensor, "Ana Souza");
        BaterPonto(aSensor, "Bruno Lima");
        // A template of 512 identical bytes, which the test expects to match nobody enrolled.
        aSensor.ColocarDedo(Enumerable.Repeat((byte)0x5A, 512).ToArray());

        Assert.True(Status.TryTake(out var aStatus, Espera));
        Assert.Equal(BiometriaAdafruitStatus.PessoaNaoEncontrada, aStatus);
        // The server recorded exactly the two accepted touches, in order, and nothing for the
        // unknown finger.
        Assert.Equal(new[] { 1, 2 }, Ambiente.Servidor.Batidas.Select(p => (int)p.Pessoa["IdPessoa"]));
    }

    [Fact]
    public void Leitor_ReconectaERecarregaUmSensorNovo()
    {
        var aSensor = NovoSensor();
        Leitor.Iniciar();
        BaterPonto(aSensor, "Ana Souza");

        // Marking the sensor Desligado makes the reader lose it; the new sensor at the same path
        // must then be found and announced with Reconectado.
        aSensor.Desligado = true;
        var aNovoSensor = NovoSensor();

        Assert.True(Status.TryTake(out var aStatus, Espera));
        Assert.Equal(BiometriaAdafruitStatus.Reconectado, aStatus);
        BaterPonto(aNovoSensor, "Bruno Lima");
    }

    public void Dispose()
    {
        // The reader stops first, then the sensors (see NovoSensor), then the server, and the
        // folder last since the port paths live inside it.
        Leitor.Parar();
        Sensores.ForEach(p => p.Dispose());
        Ambiente.Dispose();
        Pasta.Dispose();
    }
}
