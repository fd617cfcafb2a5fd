// Stand-in for the fingerprint sensor, run by hand: it plays the sensor on a pseudo-terminal at the
// port name given, so the totem can run without the real hardware. It is not the real sensor.
// dotnet run --project stubs/sensor -- <port name>, then on standard input "dedo FILE" (puts the
// finger whose 512-byte template is in FILE on the sensor), "tirar" (lifts it), "sair" or end of input.
using System;
using System.IO;

namespace TotemJornada.Stubs;

public static class Programa
{
    public static int Main(string[] pArgs)
    {
        if (pArgs.Length != 1)
        {
            Console.Error.WriteLine("uso: Sensor <porta>");
            return 2;
        }
        using var aSensor = new SensorSimulado(pArgs[0]);
        Console.WriteLine($"sensor simulado em {pArgs[0]} -> {new FileInfo(pArgs[0]).LinkTarget}");
        for (var aLinha = Console.ReadLine()?.Trim(); aLinha != null && aLinha != "sair"; aLinha = Console.ReadLine()?.Trim())
        {
            try
            {
                if (aLinha.StartsWith("dedo "))
                {
                    aSensor.ColocarDedo(File.ReadAllBytes(aLinha.Substring(5).Trim()));
                }
                else if (aLinha == "tirar")
                {
                    aSensor.TirarDedo();
                }
                else if (aLinha.Length > 0)
                {
                    Console.Error.WriteLine("comandos: dedo ARQUIVO, tirar, sair");
                }
            }
            catch (Exception aErro) when (aErro is IOException or ArgumentException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine(aErro.Message);
            }
        }
        return 0;
    }
}
