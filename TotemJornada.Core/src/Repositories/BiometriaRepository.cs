/*
 * Persists fingerprint records in TotemJornadaBiometria.bin and reports whether a downloaded list
 * differs from the stored one.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using TotemJornada.Core.Models;

namespace TotemJornada.Core.Repositories
{
    public class BiometriaRepository: BaseRepository<TotemJornadaBiometria>
    {
        public BiometriaRepository(ILogger<BiometriaRepository> pLogger) : base(pLogger, "TotemJornadaBiometria.bin")
        {
        }

        /// <summary>
        /// Lists of different lengths differ at once; otherwise both are sorted the same way and
        /// compared pairwise with EhIgual.
        /// </summary>
        public bool PossuiDiferencas(List<TotemJornadaBiometria> pTotemJornadaBiometriasBaixadas)
        {
            if (pTotemJornadaBiometriasBaixadas.Count != Count)
                return true;

            var xBiometrias = OrdenarParaComparacao(this);
            var xNovasBiometrias = OrdenarParaComparacao(pTotemJornadaBiometriasBaixadas);

            for (int xIndex = 0; xIndex < xBiometrias.Count; xIndex++)
            {
                if (!xBiometrias[xIndex].EhIgual(xNovasBiometrias[xIndex]))
                    return true;
            }

            return false;
        }

        private static List<TotemJornadaBiometria>OrdenarParaComparacao(IEnumerable<TotemJornadaBiometria> pBiometrias)
        {
            // OrderBy is stable, so the same records in any input order line up, unless two
            // records share IdBiometria, IdPessoa and Dedo in different orders.
            return pBiometrias.OrderBy(pBiometria => pBiometria.IdBiometria).ThenBy(pBiometria => pBiometria.IdPessoa).ThenBy(pBiometria => pBiometria.Dedo).ToList();
        }
    }
}
