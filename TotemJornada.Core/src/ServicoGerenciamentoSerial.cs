/*
 * Lists Plug and Play devices through WMI whose name contains "COM" and wraps each one in a
 * Serial. The extension methods move the "(COMn)" part of such a name to the front and return the
 * bare port.
 */
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace TotemJornada.Core
{
    public class ServicoGerenciamentoSerial
    {
        public IEnumerable<Serial> ObterTodasSeriais()
        {
            // This is a lazy iterator: the WMI query runs on the first enumeration, and the
            // objects are disposed when the enumeration ends.
            using var xPnPEntity = new ManagementClass("Win32_PnPEntity");
            using var xManagementObjectCollection = xPnPEntity.GetInstances();
            foreach (ManagementBaseObject xManagementBaseObject in xManagementObjectCollection)
            {
                if (xManagementBaseObject.GetPropertyValue("Name") != null &&
                    xManagementBaseObject.GetPropertyValue("Name").ToString().Contains("COM"))
                {
                    yield return new Serial($"{xManagementBaseObject.GetPropertyValue("Name")}");
                }
            }
        }
    }


    public static class ServicoGerenciamentoSerialExtensao
    {
        /// <summary>
        /// Matches a space followed by a parenthesized COM port, such as " (COM3)"; case is
        /// ignored.
        /// </summary>
        private const string PATTERN_SERIAL = @"(?<NUMERO> \((?:COM[0-9]+)\))";
        private const string PATTERN_PORTA = @"[\(\)]";

        public static string SanitizarSerial(this string pNome, out string pPorta)
        {
            // When there is no match, the name is returned unchanged and the port stays empty.
            pPorta = string.Empty;
            foreach (Match item in Regex.Matches(pNome, PATTERN_SERIAL, RegexOptions.IgnoreCase))
            {
                pPorta = item.Value.SanitizarPorta().Trim();
                // Only the first match is used. " (COM3)" is taken out of "USB Serial (COM3)" and
                // put in front, giving "(COM3) USB Serial"; the port becomes " COM3" without
                // parentheses and is then trimmed to "COM3".
                pNome = (item.Value + " " + pNome.Replace(item.Value, "")).Trim();
                break;
            }

            return pNome;
        }

        public static string SanitizarPorta(this string pPorta)
        {
            return new Regex(PATTERN_PORTA, RegexOptions.Multiline).Replace(pPorta, "");
        }
    }
}
