using System;
using System.IO;
using InovarMais.Core;
using InovarMais.Core.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Faturacao.Tests
{
    /// <summary>
    /// Each test gets a new database file; every connection string of the program points at it.
    /// </summary>
    public static class BaseDados
    {
        public static string Nova()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "faturacao-testes");
            Directory.CreateDirectory(pasta);
            string cnn = "Data Source=" + Path.Combine(pasta, Guid.NewGuid().ToString("N") + ".db");
            foreach (BdItem item in Enum.GetValues(typeof(BdItem)))
                Settings.Set("ConnectionStrings." + item, cnn);
            return cnn;
        }
    }
}
