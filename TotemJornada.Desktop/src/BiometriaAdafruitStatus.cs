/*
 * Declares two biometric status values with explicit integers 0 and 1.
 */
namespace TotemJornada.Desktop;

public enum BiometriaAdafruitStatus
{
    Reconectado = 0,
    PessoaNaoEncontrada = 1
}
