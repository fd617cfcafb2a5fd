/*
 * Persists a list of Guids in NumeroSerialRepository.bin through BaseRepository.
 */
using System;
using Microsoft.Extensions.Logging;

namespace TotemJornada.Core.Repositories
{
    public class NumeroSerialRepository: BaseRepository<Guid>
    {
        public NumeroSerialRepository(ILogger<NumeroSerialRepository> pLogger):base(pLogger,"NumeroSerialRepository.bin")
        {
        }
    }
}
