using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using TotemJornada.Core;
using TotemJornada.Core.Repositories;
using TotemJornada.Stubs;
using Xunit;

namespace TotemJornada.Tests;

/// <summary>
/// The repositories, photos and logs use paths relative to the working folder: tests in this
/// collection run alone, each in a folder of its own.
/// </summary>
[CollectionDefinition("pasta de trabalho", DisableParallelization = true)]
public class PastaDeTrabalho
{
}

public sealed class PastaTemporaria : IDisposable
{
    private readonly string PastaAnterior = Directory.GetCurrentDirectory();

    public PastaTemporaria()
    {
        Caminho = Directory.CreateTempSubdirectory("totem").FullName;
        Directory.SetCurrentDirectory(Caminho);
    }

    public string Caminho { get; }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(PastaAnterior);
        Directory.Delete(Caminho, true);
    }
}

/// <summary>
/// The server stand-in on a free localhost port, over the sample data folder, and the Core's
/// services pointed at it as the start creates them.
/// </summary>
public sealed class Ambiente : IDisposable
{
    public const string Usuario = "totem";
    public const string Senha = "totem123";
    public static readonly string PastaDados = Path.Combine(AppContext.BaseDirectory, "dados");

    private readonly WebApplication App;

    public Ambiente()
    {
        Servidor = new ServidorSimulado(PastaDados);
        App = Servidor.Criar("http://127.0.0.1:0");
        App.StartAsync().Wait();
        var aBase = App.Urls.First();
        AppSettings = new AppSettings
        {
            BiometriaMilissegundosLeitura = 500,
            SegundosEntreBatidas = 60,
            SegundosEntreSincronizacao = 2,
            SegundosEntreReconexao = 1,
            ServicoAtualizacaoUri = aBase + "/releases/RELEASES",
            ServicoBiometriaUri = aBase + "/api/biometrias",
            ServicoToken = aBase + "/token",
            ServicoIntegracaoUri = aBase + "/api/integracao/batida",
            ServicoIntegracaoTokenUri = aBase + "/api/integracao/token",
        };
    }

    public ServidorSimulado Servidor { get; }

    public AppSettings AppSettings { get; }

    public static ServicoBiometria NovoServicoBiometria(AppSettings pAppSettings)
    {
        return new ServicoBiometria(pAppSettings, NullLogger<ServicoBiometria>.Instance,
            new BiometriaRepository(NullLogger<BiometriaRepository>.Instance),
            new NumeroSerialRepository(NullLogger<NumeroSerialRepository>.Instance));
    }

    public void Dispose()
    {
        App.StopAsync().Wait();
        App.DisposeAsync().AsTask().Wait();
    }
}
