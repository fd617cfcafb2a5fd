/*
 * Decides whether a downloaded biometric list differs from the reader. A new reader always
 * differs; otherwise the list count is compared with the count the reader has stored.
 */
using TotemJornada.Core.Models;
using System.Collections.Generic;

namespace TotemJornada.Core
{
    public static class ListTotemJornadaBiometriaExtension
    {
        public static bool EhDiferente(this List<TotemJornadaBiometria> pThis, SincronizarRequest pSincronizarRequest)
        {
            return pSincronizarRequest.PerifericoNovo || pThis.Count != pSincronizarRequest.QuantidadePersistidaNoPeriferico;
        }
    }
}
