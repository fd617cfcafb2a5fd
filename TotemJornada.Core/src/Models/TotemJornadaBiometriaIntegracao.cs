/*
 * Carries the identifying fields of a fingerprint record without template bytes, photo addresses
 * or page number.
 */
namespace TotemJornada.Core.Models
{
    public class TotemJornadaBiometriaIntegracao
    {
        public int IdBiometria { get; set; }
        public string Nome { get; set; }
        public string Cpf { get; set; }
        public string Cnpj { get; set; }

        public Dedos Dedo { get; set; }
        public string Empresa { get; set; }
        public int IdUnidade { get; set; }
        public int IdPessoa { get; set; }
    }
}
