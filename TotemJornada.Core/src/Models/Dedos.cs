/*
 * Byte-backed finger identifiers 1 to 4, each with a Portuguese display label held in a
 * Description attribute.
 */
using System.ComponentModel;

namespace TotemJornada.Core.Models
{
    public enum Dedos : byte
    {
        [Description("Polegar direito")]
        PolegarDireito = 1,
        [Description("Indicador direito")]
        IndicadorDireito = 2,
        [Description("Polegar esquerdo")]
        PolegarEsquerdo = 3,
        [Description("Indicador esquerdo")]
        IndicadorEsquerdo = 4,
    }
}
