/*
 * Keeps a string-to-string dictionary persisted in a file with BinaryFormatter. The constructor
 * loads the file's pairs into the dictionary, and SaveChanges overwrites the file with the current
 * pairs. Before loading, a missing file is restored from an earlier version folder.
 * Deserialization is limited to a list of string pairs, and any load failure is logged and yields
 * an empty dictionary.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace TotemJornada.Core.Repositories
{
    public class BaseDictionaryRepository : Dictionary<string, string>
    {
        protected readonly ILogger Logger;

        private string Arquivo { get; }

        public BaseDictionaryRepository(ILogger pLogger, string pArquivo)
        {
            this.Logger = pLogger;
            this.Arquivo = pArquivo;
            // This loop is outside Carregar's catch, so a duplicate key in the file makes Add
            // throw out of the constructor.
            foreach (KeyValuePair<string, string> mKeyValuePair in Carregar())
            {
                Add(mKeyValuePair.Key, mKeyValuePair.Value);
            }
        }

        protected List<KeyValuePair<string, string>> Carregar()
        {
            // The binder rejects every other type, so a file holding anything else throws
            // SerializationException, which the catch turns into an empty list.
            IFormatter mBinaryFormatter = new BinaryFormatter { Binder = new TiposPermitidosBinder() };
            try
            {
                if (!File.Exists(Arquivo))
                {
                    // When the file is missing, it is copied from the last sibling "app" folder
                    // whose name lacks the current version text and that holds the file.
                    var xVersaoAtual = Process.GetCurrentProcess().MainModule?.FileVersionInfo.Comments;
                    if (xVersaoAtual != null)
                    {
                        // Both paths are relative to the current directory, and Arquivo is joined
                        // to each sibling folder, so it works as a relative file name here.
                        var xUltimaVersaoAnteriorComArquivo = Directory.GetDirectories("..\\")
                            .Where(p => !p.Contains(xVersaoAtual))
                            .LastOrDefault(p => p.Contains("app") && File.Exists(Path.Combine(p, Arquivo)));
                        if (xUltimaVersaoAnteriorComArquivo != null)
                        {
                            File.Copy(Path.Combine(xUltimaVersaoAnteriorComArquivo, Arquivo), Arquivo);
                            Logger.LogInformation($"Restaurado base da dados da versão {xUltimaVersaoAnteriorComArquivo}");
                        }
                    }
                }

                // When no file was restored, OpenOrCreate creates an empty one; deserializing it
                // throws, and the catch returns an empty list.
                var mFilestream = new FileStream(Arquivo, FileMode.OpenOrCreate);

                using (var mStreamReader = new StreamReader(mFilestream))
                {
                    return (List<KeyValuePair<string, string>>)mBinaryFormatter.Deserialize(mFilestream);
                }
            }
            catch (Exception xException)
            {
                Logger.LogError(xException, xException.Message);
                return new List<KeyValuePair<string, string>>();
            }
        }

        public void SaveChanges()
        {
            var mBinaryFormatter = new BinaryFormatter();
            // Create truncates any existing file, and disposing the StreamWriter closes the
            // underlying stream.
            var mFilestream = new FileStream(Arquivo, FileMode.Create);
            using (var mStreamWriter = new StreamWriter(mFilestream))
            {
                // ToList copies the pairs into a List<KeyValuePair<string, string>>, the type the
                // binder accepts on load.
                mBinaryFormatter.Serialize(mFilestream, this.ToList());
            }
        }

        private sealed class TiposPermitidosBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolves the named type and accepts only the list, the pair and the pair array,
                // the types a serialized list of pairs contains.
                var xTipo = Type.GetType($"{typeName}, {assemblyName}");
                if (xTipo == typeof(List<KeyValuePair<string, string>>) ||
                    xTipo == typeof(KeyValuePair<string, string>) ||
                    xTipo == typeof(KeyValuePair<string, string>[]))
                {
                    return xTipo;
                }
                throw new SerializationException($"Tipo não permitido: {typeName}");
            }
        }
    }
}
