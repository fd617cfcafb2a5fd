/*
 * Parses one release line of three space-separated parts into hash, package file name and size,
 * and extracts the version number from the package name.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace TotemJornada.Core.Models
{
    public class Versao
    {
        static readonly Regex Regex = new Regex(@"\-(?<VERSAO>[0-9\w\.\-]+).nupkg");

        private const string NugetFull = "-full";

        public Versao(string pRelease)
        {
            var xRelease = pRelease.Split(' ');

            // Fewer or more than three parts throw before any property is set.
            if (xRelease.Length != 3)
                throw new Exception("Não é possível realizar o parser da versão no releases");

            HashCode = xRelease.First();
            Arquivo = xRelease[1];
            Tamanho = xRelease.Last();

            var xGroup = Regex.Match(pRelease).Groups;

            if (!xGroup[1].Success)
                throw new Exception("Não conseguiu descobrir o número da versão");

            // Groups[1] is the VERSAO group; with "ABC123 App-1.2.3-full.nupkg 456", the match
            // starts at the first hyphen and yields 1.2.3-full, giving Numero 1.2.3.
            Numero = xGroup[1].Value.Replace(NugetFull, String.Empty);
        }

        public string Arquivo { get; set; }
        public string HashCode { get; set; }
        public string Numero { get; set; }
        public string Tamanho { get; set; }
    }
}
