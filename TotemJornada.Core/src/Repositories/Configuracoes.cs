/*
 * Its public properties name the registry values and dictionary keys that ConfiguracoesRepository
 * loads and saves.
 */
namespace TotemJornada.Core.Repositories
{
    public class Configuracoes
    {
        public Configuracoes()
        {

        }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public string UsuarioIntegracao { get; set; }
        public string SenhaIntegracao { get; set; }
        public string BiometriaPorta { get; set; }
    }
}
