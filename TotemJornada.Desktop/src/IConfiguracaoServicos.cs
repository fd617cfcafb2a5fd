/*
 * A contract of five read-write string settings holding service URIs and a service token.
 */
namespace TotemJornada.Desktop;

public interface IConfiguracaoServicos
{
    string ServicoAtualizacaoUri { get; set; }
    string ServicoBiometriaUri { get; set; }
    string ServicoToken { get; set; }
    string ServicoIntegracaoUri { get; set; }
    string ServicoIntegracaoTokenUri { get; set; }
}
