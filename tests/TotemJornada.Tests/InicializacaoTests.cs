/*
 * Checks that CriarLoggerFactory writes one log*.log file under logs in the working folder, one
 * line per message, tagged [INF] and a bracketed word.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using Serilog;
using TotemJornada.Desktop;
using Xunit;

namespace TotemJornada.Tests;

[Collection("pasta de trabalho")]
public class InicializacaoTests
{
    [Fact]
    public void CriarLoggerFactory_EscreveOLogDoDiaComOActionName()
    {
        using var aPasta = new PastaTemporaria();
        var aLoggerFactory = Inicializacao.CriarLoggerFactory();

        aLoggerFactory.CreateLogger<InicializacaoTests>().LogInformation("Totem iniciado");
        // Flushes Serilog so the file is complete before it is read.
        Log.CloseAndFlush();

        var aArquivo = Assert.Single(Directory.GetFiles("logs", "log*.log"));
        var aLinha = Assert.Single(File.ReadAllLines(aArquivo));
        Assert.Matches(@"\[INF\] \[\w+\] Totem iniciado$", aLinha);
    }
}
