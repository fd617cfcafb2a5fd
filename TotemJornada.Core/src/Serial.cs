/*
 * Wraps a device name with its port pulled out: "USB Serial (COM3)" becomes "(COM3) USB Serial"
 * with Porta "COM3", and any text from "Silicon Labs " onward becomes "Porta sugerida".
 */
using System.Text.RegularExpressions;

namespace TotemJornada.Core
{
    public class Serial
    {
        public Serial(string pNome)
        {
            Nome = pNome.SanitizarSerial(out string porta);
            Porta = porta;
            Nome = new Regex(@"Silicon Labs .+").Replace(Nome, "Porta sugerida");
        }

        public string Porta { get; set; }

        public string Nome { get; set; }

        public override string ToString()
        {
            return Nome;
        }
    }
}
