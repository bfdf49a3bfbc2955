/*
 * Console host: Main makes the Faturacao database ready and then waits until Ctrl+C or the end of
 * standard input before stopping. Arranca runs the updates, keeps the connection string in Cnn and
 * attaches PagamentosRecebidos before Init starts the Multibanco queries. Each batch received is
 * settled one reference at a time by LiquidaPagamentos. Termina calls Shutdown and then detaches
 * the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Faturacao.DBASE;
using Faturacao.DBASE.Services.Multibanco;
using Faturacao.ExternalServices.Multibanco;
using Faturacao.Services;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace Faturacao
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Arranca(SQL.GetConnectionString(BdItem.Faturacao));

            var fim = new ManualResetEventSlim(false);
            // Cancelling the event keeps the process alive, so Ctrl+C leads to Termina instead of
            // ending the program at once.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; fim.Set(); };
            // Reads standard input until it ends (ReadLine gives null), then signals the same
            // event; as a background thread it doesn't keep the process alive after Main returns.
            new Thread(() => { while (Console.In.ReadLine() != null) { } fim.Set(); }) { IsBackground = true }.Start();
            fim.Wait();
            Termina();
            Console.WriteLine("A terminar.");
            return 0;
        }

        /// <summary>
        /// Cria a base de dados se é nova, corre as atualizações e inicia a consulta dos pagamentos Multibanco,
        /// liquidando cada referência de pré-inscrição paga
        /// </summary>
        public static void Arranca(string cnn)
        {
            // The connection is opened and closed at once and nothing is read from it; this only
            // makes the database ready before the updates run.
            using (var dbConn = SQL.Open(cnn))
                Console.WriteLine("Base de dados pronta: " + cnn);
            new AtualizacoesService(cnn).Run();
            Console.WriteLine("Atualizações executadas.");

            // Cnn must be set before the handler is attached and Init runs, because
            // PagamentosRecebidos passes it on.
            Cnn = cnn;
            MultibancoAutoStart.PagamentosRecebidos += PagamentosRecebidos;
            MultibancoAutoStart.Init();
            Console.WriteLine("Consulta de pagamentos Multibanco iniciada.");
        }

        /// <summary>
        /// Pára a consulta dos pagamentos e deixa de os liquidar
        /// </summary>
        public static void Termina()
        {
            MultibancoAutoStart.Shutdown();
            MultibancoAutoStart.PagamentosRecebidos -= PagamentosRecebidos;
        }

        private static string Cnn;

        private static void PagamentosRecebidos(List<IFThenpayAPIservice.Pagamento> pagamentos)
        {
            Console.WriteLine("Pagamentos Multibanco recebidos: "
                + string.Join(", ", pagamentos.Select(p => p.Referencia + " " + p.Valor + " EUR em " + p.DtHrPagamento)));
            LiquidaPagamentos(Cnn, pagamentos);
        }

        /// <summary>
        /// Marca cada referência paga com a data do pagamento, fatura a pré-inscrição e avisa o InovarAlunos
        /// </summary>
        private static void LiquidaPagamentos(string cnn, List<IFThenpayAPIservice.Pagamento> pagamentos)
        {
            foreach (var p in pagamentos)
            {
                // A failure to record the date is only written to the console; the reference still
                // goes on to invoicing.
                if (!new ReferenciaMBCandidaturaService().MarcarComoPago(p.Referencia, p.DtHrPagamento, "Multibanco"))
                    Console.WriteLine("Referência " + p.Referencia + ": erro: a data do pagamento não foi gravada");
                var r = new FaturacaoService().AtualizaPreInscricaoPaga(cnn, p.Referencia);
                var doc = r.Value;
                // A log row is saved for every payment, with an empty error on success; the
                // document id and a description such as "FR A/12" are filled only when a document
                // came back, else both are empty.
                new LogPagamentoMBService().Save(p.Referencia, p.DtHrPagamento, p.Valor, r.Ok ? "" : r.Message, "Multibanco",
                    doc != null ? doc.IDdoc : "", doc != null ? doc.TipoDocumento + " " + doc.Serie + "/" + doc.Numero : "");
                Console.WriteLine("Referência " + p.Referencia + (r.Ok ? ": " : ": erro: ") + r.Message);
            }
        }
    }
}
