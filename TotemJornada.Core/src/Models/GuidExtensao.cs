/*
 * Extends Guid with To32Bytes, which copies the Guid's 16 bytes into a 32-byte array and leaves
 * the rest zero.
 */
using System;

namespace TotemJornada.Core.Models
{
    public static class GuidExtensao
    {
        public static byte[] To32Bytes(this Guid pGuid)
        {
            var xInitialBytes = pGuid.ToByteArray();
            var  xFinalBytes = new Byte[32];

            Buffer.BlockCopy(xInitialBytes, 0, xFinalBytes, 0, xInitialBytes.Length);
            return xFinalBytes;
        }
    }
}
