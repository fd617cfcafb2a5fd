/*
 * Wraps an integer security level and formats it for display, such as "Nível 3" for 3.
 */
namespace TotemJornada.Core.Models
{
    public class NivelSeguranca
    {
        public int Nivel { get; }

        public NivelSeguranca(int pNivel)
        {
            Nivel = pNivel;
        }
        public override string ToString()
        {
            return $"Nível {Nivel}";
        }
    }
}
