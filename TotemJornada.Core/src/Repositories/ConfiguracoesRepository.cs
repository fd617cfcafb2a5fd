/*
 * Mirrors the values under HKCU\SOFTWARE\TotemJornada into a dictionary keyed by Configuracoes
 * property names. The constructor reads one entry per property and creates the key if it is
 * absent. SaveChanges writes the same entries back.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TotemJornada.Core.Repositories
{
    public class ConfiguracoesRepository : Dictionary<string, string>
    {
        private readonly ILogger<ConfiguracoesRepository> Logger;

        public ConfiguracoesRepository(ILogger<ConfiguracoesRepository> pLogger)
        {
            Logger = pLogger;
            using var xRegistryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\TotemJornada", RegistryKeyPermissionCheck.ReadWriteSubTree) ?? Registry.CurrentUser.CreateSubKey("SOFTWARE\\TotemJornada");
            foreach (var xProperty in typeof(Configuracoes).GetProperties())
            {
                // A value missing from the registry is stored as a null entry, so every property
                // name is present as a key.
                this[xProperty.Name] = xRegistryKey?.GetValue(xProperty.Name)?.ToString();
            }
        }

        public void SaveChanges()
        {
            try
            {
                using var xRegistryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\TotemJornada", RegistryKeyPermissionCheck.ReadWriteSubTree) ??
                                   Registry.CurrentUser.CreateSubKey("SOFTWARE\\TotemJornada");
                foreach (var xProperty in typeof(Configuracoes).GetProperties())
                {
                    xRegistryKey?.SetValue(xProperty.Name, this[xProperty.Name]);
                }
            }
            catch (Exception xE)
            {
                Logger.LogError(xE,xE.Message);
            }
        }
    }
}
