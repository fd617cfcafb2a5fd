/*
 * Holds one enrolled fingerprint record with its template bytes, its owner and company, the finger
 * and photo addresses. It is marked Serializable so BaseRepository can store lists of it through
 * BinaryFormatter. Computed properties reduce photo URLs to file names and map them to files under
 * Fotos, and EhIgual compares two records for change detection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TotemJornada.Core.Models
{
    [Serializable]
    public class TotemJornadaBiometria
    {
        /// <summary>
        /// Fallback image beside the executing assembly, returned when a person's photo file is
        /// absent.
        /// </summary>
        private string NoFotoPath => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"Images\\nofoto.png")??"";

        public int IdBiometria { get; set; }
        public string Nome { get; set; }
        public string Cpf { get; set; }
        public string Cnpj { get; set; }
        public byte[] Biometria { get; set; }
        public string FotoPessoa { get; set; }
        public string FotoEmpresa { get; set; }

        public Dedos Dedo { get; set; }
        public string Empresa { get; set; }
        public int IdUnidade { get; set; }
        public int IdPessoa { get; set; }
        public ushort? IdPagina { get; set; }
        public string FotoPessoaSanitizada => !string.IsNullOrEmpty(FotoPessoa) ? new Uri(FotoPessoa).Segments.Last() ?? "" : null;
        public string FotoEmpresaSanitizada => !string.IsNullOrEmpty(FotoEmpresa) ? new Uri(FotoEmpresa).Segments.Last() ?? "" : null;
        /// <summary>
        /// Existence is checked under Fotos relative to the current directory, but the returned URI
        /// points under the assembly folder; otherwise the nofoto image is returned.
        /// </summary>
        public Uri FotoPessoaSanitizadaUri => (!string.IsNullOrEmpty(FotoPessoa) && File.Exists("Fotos\\" + FotoPessoaSanitizada)) ? new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? throw new InvalidOperationException(), ("Fotos\\" + FotoPessoaSanitizada))) : new Uri(NoFotoPath);
        /// <summary>
        /// Unlike the person variant, a missing company photo yields null.
        /// </summary>
        public Uri FotoEmpresaSanitizadaUri => (!string.IsNullOrEmpty(FotoEmpresa) && File.Exists("Fotos\\" + FotoEmpresaSanitizada)) ? new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? throw new InvalidOperationException(), ("Fotos\\" + FotoEmpresaSanitizada))) : null;

        /// <summary>
        /// Compares every stored field except IdPagina; Biometria must be non-null on both records
        /// because SequenceEqual is called on it.
        /// </summary>
        public bool EhIgual(TotemJornadaBiometria pImportadoBiometria)
        {
            return Biometria.SequenceEqual(pImportadoBiometria.Biometria) &&
                   IdPessoa == pImportadoBiometria.IdPessoa &&
                   IdUnidade == pImportadoBiometria.IdUnidade&&
                   IdBiometria == pImportadoBiometria.IdBiometria &&
                   Dedo == pImportadoBiometria.Dedo &&
                   string.Equals(Nome,pImportadoBiometria.Nome) &&
                   string.Equals(FotoPessoa,pImportadoBiometria.FotoPessoa) &&
                   string.Equals(FotoEmpresa,pImportadoBiometria.FotoEmpresa) &&
                   string.Equals(Empresa,pImportadoBiometria.Empresa) &&
                   string.Equals(Cpf,pImportadoBiometria.Cpf) &&
                   string.Equals(Cnpj,pImportadoBiometria.Cnpj);
        }
    }
}
