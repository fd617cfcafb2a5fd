/*
 * Provides a List<T> that fills itself from a binary file on construction and writes its whole
 * content back in SaveChanges. The file path is relative to the current directory. Any load
 * failure is logged and leaves the list empty. Deserialization resolves types only from the core
 * library assembly or T's assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Extensions.Logging;

namespace TotemJornada.Core.Repositories
{
    public class BaseRepository<T> : List<T>
    {
        protected readonly ILogger Logger;

        public BaseRepository(ILogger pLogger, string pArquivo)
        {
            Logger = pLogger;
            Arquivo = pArquivo;
            AddRange(Carregar());
        }

        private string Arquivo { get; }

        protected List<T> Carregar()
        {
            IFormatter xFormatter = new BinaryFormatter();
            xFormatter.Binder = new TiposPermitidosBinder();
            try
            {
                // When the file is missing, it is copied from a sibling folder whose name contains
                // "app" but not the current version's Comments text, taking the last such folder
                // listed that holds the file.
                if (!File.Exists(Arquivo))
                {
                    // No restore is attempted when the main module or its Comments value is
                    // unavailable.
                    var xVersaoAtual = Process.GetCurrentProcess().MainModule?.FileVersionInfo.Comments;
                    if (xVersaoAtual != null)
                    {
                        var xPastaRestore = Directory.GetDirectories(@"..\")
                                            .Where(p => !p.Contains(xVersaoAtual))
                                            .LastOrDefault(p => p.Contains("app") && File.Exists(Path.Combine(p, Arquivo)));

                        if (xPastaRestore != null)
                        {
                            File.Copy(Path.Combine(xPastaRestore, Arquivo), Arquivo);
                            Logger.LogInformation($"Restaurado base da dados da versão {xPastaRestore}");
                        }
                    }
                }

                // OpenOrCreate creates an empty file if it is still missing; deserializing that
                // throws, and the catch returns an empty list.
                var xStream = new FileStream(Arquivo, FileMode.OpenOrCreate);
                using (new StreamReader(xStream))
                {
                    return (List<T>)xFormatter.Deserialize(xStream);
                }
            }
            catch (Exception xE)
            {
                Logger.LogError(xE, xE.Message);
                // An empty list lets the constructor's AddRange finish, so a missing or unreadable
                // file starts the repository empty.
                return Enumerable.Empty<T>().ToList();
            }
        }

        public void SaveChanges()
        {
            IFormatter xFormatter = new BinaryFormatter();
            // FileMode.Create truncates the file, so each save replaces the stored list with a
            // snapshot of the current items.
            FileStream xStream = new FileStream(Arquivo, FileMode.Create);
            using (StreamWriter xStreamWriter = new StreamWriter(xStream))
            {
                xFormatter.Serialize(xStream, this.ToList());
            }
        }

        private sealed class TiposPermitidosBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var xTipo = Type.GetType($"{typeName}, {assemblyName}");
                // A name that resolves to no type, or to a type outside these two assemblies,
                // aborts deserialization, and Carregar then falls back to an empty list.
                if (xTipo == null || (xTipo.Assembly != typeof(object).Assembly && xTipo.Assembly != typeof(T).Assembly))
                    throw new SerializationException($"Tipo não permitido: {typeName}");
                return xTipo;
            }
        }
    }
}
