using System;
using System.Linq;
using System.Threading;
using Faturacao.DBASE;
using Faturacao.ExternalServices.Multibanco;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace Faturacao
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string cnn = SQL.GetConnectionString(BdItem.Faturacao);
            using (var dbConn = SQL.Open(cnn))
                Console.WriteLine("Base de dados pronta: " + cnn);
            new AtualizacoesService(cnn).Run();
            Console.WriteLine("Atualizações executadas.");

            MultibancoAutoStart.PagamentosRecebidos += pagamentos => Console.WriteLine("Pagamentos Multibanco recebidos: "
                + string.Join(", ", pagamentos.Select(p => p.Referencia + " " + p.Valor + " EUR em " + p.DtHrPagamento)));
            MultibancoAutoStart.Init();
            Console.WriteLine("Consulta de pagamentos Multibanco iniciada.");

            var fim = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; fim.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } fim.Set(); }) { IsBackground = true }.Start();
            fim.Wait();
            MultibancoAutoStart.Shutdown();
            Console.WriteLine("A terminar.");
            return 0;
        }
    }
}
