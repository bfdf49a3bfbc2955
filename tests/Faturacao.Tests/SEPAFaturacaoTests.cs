/*
 * Tests the SEPA direct-debit features. They cover building a collection batch from documents,
 * writing and validating its XML file, checking creditor and mandate bank data, and checking a
 * batch's date and sequence types against earlier batches. BaseComCredorEMandatos seeds a creditor
 * and two active mandates. The batch from CriaRemessaComBaseDocumentos is passed by ref to
 * GerarSepaCobranca, which links it to a file record. Batches with a file are the ones later
 * treated as past collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Faturacao.API.V2;
using Faturacao.DAL;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;
using SisoDb;
using Xunit;

namespace Faturacao.Tests
{
    public class SEPAFaturacaoTests
    {
        /// <summary>
        /// IBAN shared by the creditor and the mandate of tax number 987654321.
        /// </summary>
        private const string IbanCredor = "PT50000201231234567890154";

        private static string BaseComCredorEMandatos()
        {
            string cnn = BaseDados.Nova();
            using (ISession s = new DB(cnn).GetSession())
            {
                s.Insert(new DadosCredor { Id = 1, IdCredor = "123456", NomeCredor = "Escola Exemplo", IBAN = IbanCredor, BIC = "CGDIPTPL", NumSEPA = "PT12ZZZ123456" });
                // Only tax numbers 123456789 and 987654321 have mandates. Documents for any other
                // payer find none.
                s.Insert(new Mandatos { NIF = "123456789", NomeCliente = "Ana Sousa", IBAN = "DE89370400440532013000", BIC = "COBADEFFXXX", NumAutorizacao = "MD0001", DataAutorizacao = new DateTime(2024, 9, 2), Ativo = true });
                s.Insert(new Mandatos { NIF = "987654321", NomeCliente = "Rui Lima", IBAN = IbanCredor, BIC = "CGDIPTPL", NumAutorizacao = "MD0002", DataAutorizacao = new DateTime(2024, 9, 3), Ativo = true });
            }
            return cnn;
        }

        private static AcessoServico Acesso()
        {
            // FT is the only type registered, as an invoice. The NC document in the first test
            // does not make it into the batch.
            var acesso = new AcessoServico(1, "500100200", "", "", false, false);
            acesso.TipoDocs.Add(new ConfigTipoDoc("FT", "FAC", "Fatura", "2024", ModuloFaturacao.Vendas, TipoDoc.Fatura, "D", true));
            return acesso;
        }

        private static Documento Doc(string tipo, int numero, string modoPag, string nif, string nifResponsavel, double total)
        {
            // Every document falls due on 8 October 2024, which becomes the batch's collection
            // date.
            var d = new Documento { TipoDocumento = tipo, Serie = "2024", Numero = numero, ModoPag = modoPag, NifResponsavel = nifResponsavel, TotalDocumento = total, DataVencimento = new DateTime(2024, 10, 8) };
            d.Cliente.Nif = nif;
            return d;
        }

        [Fact]
        public void CriaRemessaComBaseDocumentos_FaturasPorDebitoDiretoDeQuemTemMandato()
        {
            string cnn = BaseComCredorEMandatos();
            var fat = new FaturacaoService();
            // Document 2 is matched through its responsible party, 987654321, not its client.
            // Document 3 is not paid by DD, 4 is an NC and 5 has no mandate, so only 1 and 2 enter
            // the batch.
            var docs = new List<Documento>
            {
                Doc("FT", 1, "DD", "123456789", "", 45.5),
                Doc("FT", 2, "DD", "555555555", "987654321", 30.25),
                Doc("FT", 3, "NUM", "123456789", "", 10),
                Doc("NC", 4, "DD", "123456789", "", 10),
                Doc("FT", 5, "DD", "444444444", "", 10)
            };

            var rem = fat.CriaRemessaComBaseDocumentos(docs, 2024, cnn, Acesso());
            Assert.NotEqual(0, rem.Id);
            Assert.Equal(new DateTime(2024, 10, 8), rem.DataCobranca);
            Assert.Equal(new[] { "MD0001", "MD0002" }, rem.LinhasRem.Select(x => x.Mandato));
            Assert.Equal(new[] { "123456789", "987654321" }, rem.LinhasRem.Select(x => x.NIF));
            // Neither mandate has been collected before, so each line is a first collection, FRST.
            Assert.All(rem.LinhasRem, x => Assert.Equal("FRST", x.EstadoCobranca));
            // Line references are built as type, series, slash and number.
            Assert.Equal("FT 2024/2", rem.LinhasRem[1].Referencia);
            // With no qualifying document, a batch is still returned, with no lines.
            Assert.Empty(fat.CriaRemessaComBaseDocumentos(new List<Documento> { docs[2], docs[3] }, 2024, cnn, Acesso()).LinhasRem);
        }

        [Fact]
        public void GerarSepaCobranca_FicheiroGravadoEPrevisaoAceitesPeloValidador()
        {
            string cnn = BaseComCredorEMandatos();
            var fat = new FaturacaoService();
            // Totals 45.5 and 30.255 add up to 75.755, which the file must show as 75.76 in
            // CtrlSum.
            var docs = new List<Documento> { Doc("FT", 1, "DD", "123456789", "", 45.5), Doc("FT", 2, "DD", "987654321", "", 30.255) };
            var rem = fat.CriaRemessaComBaseDocumentos(docs, 2024, cnn, Acesso());

            // A new folder under the temp path for each run. CriaCaminhoSEPA creates it, and the
            // file is written to its FICHEIROS_SEPA subfolder.
            string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.True(fat.CriaCaminhoSEPA(pasta));
            // rem is passed by ref so the call can set its IdFicheiro. That is checked just below
            // and lets the later call reuse the same file.
            var ficheiro = fat.GerarSepaCobranca(ref rem, pasta, cnn, "500100200");
            Assert.Equal(ficheiro.Id, rem.IdFicheiro);
            Assert.Equal(Path.Combine(pasta, "FICHEIROS_SEPA", ficheiro.NomeFicheiro), ficheiro.PathFile);
            string texto = File.ReadAllText(ficheiro.PathFile);
            // The MsgId in the file is the one kept in the file record saved for this batch.
            Assert.Contains("<MsgId>" + new FichSEPA(cnn).Get(ficheiro.Id).MsgId + "</MsgId>", texto);
            Assert.Contains("<CtrlSum>75.76</CtrlSum>", texto);
            string previsao = fat.GerarSepaXMLCobrancaPrevisao(ref rem, cnn, "500100200");

            var mensagens = new List<string>();
            var validador = new SEPAValidator();
            // Collects the message each validation sends as the event sender. One message per call
            // is expected for the file and the preview, and both must be empty.
            validador.MostraResultados += (s, e) => mensagens.Add((string)s);
            validador.ValidarSEPA(ficheiro.PathFile);
            validador.ValidarSEPA_XML(previsao);
            Assert.Equal(new[] { "", "" }, mensagens);

            // a remessa que já tem ficheiro volta a ser escrita no mesmo
            Assert.Equal(ficheiro.Id, fat.GerarSepaCobranca(ref rem, pasta, cnn, "500100200").Id);
            // depois de enviada, a cobrança seguinte dos mesmos mandatos é recorrente
            var seguinte = fat.CriaRemessaComBaseDocumentos(new List<Documento> { Doc("FT", 6, "DD", "123456789", "", 20) }, 2024, cnn, Acesso());
            Assert.Equal("RCUR", seguinte.LinhasRem.Single().EstadoCobranca);
        }

        [Fact]
        public void ValidaContasBancarias_CredorEMandatosDaLista()
        {
            string cnn = BaseComCredorEMandatos();
            using (ISession s = new DB(cnn).GetSession())
            {
                // This mandate has a blank authorisation number, an IBAN one digit off the
                // creditor's, and a lowercase BIC. It yields three messages in that order.
                s.Insert(new Mandatos { NIF = "222222222", NomeCliente = "Eva Reis", IBAN = "PT50000201231234567890155", BIC = "cgdiptpl", NumAutorizacao = " ", Ativo = true });
                // Inactive mandate: listing its tax number adds no message.
                s.Insert(new Mandatos { NIF = "333333333", NomeCliente = "Inativo", IBAN = "X", BIC = "X", Ativo = false });
            }
            var fat = new FaturacaoService();

            Assert.Empty(fat.ValidaContasBancarias(new List<string> { "123456789", "987654321", "333333333" }, cnn));
            var msgs = fat.ValidaContasBancarias(new List<string> { "123456789", "222222222" }, cnn);
            Assert.Equal(3, msgs.Count);
            Assert.Contains("Eva Reis, NIF 222222222, Não tem nº autorizacao", msgs[0]);
            Assert.EndsWith("Tem o IBAN inválido.", msgs[1]);
            Assert.EndsWith("Tem o B.I.C inválido.", msgs[2]);
            // An empty id list, and a base with no creditor, each return one fixed message instead
            // of checking mandates.
            Assert.Equal(new[] { "Não há dados para validar." }, fat.ValidaContasBancarias(new List<string>(), cnn));
            Assert.Equal(new[] { "Não há dados referentes ao Credor." }, fat.ValidaContasBancarias(new List<string> { "123456789" }, BaseDados.Nova()));
        }

        [Fact]
        public void ValidaDataCobranca_ContraAUltimaCobrancaDeCadaMandato()
        {
            string cnn = BaseDados.Nova();
            var ultima = new DateTime(2024, 10, 8);
            Func<string, string, string, LinhasRemessasBanc> linha = (mandato, nif, estado) => new LinhasRemessasBanc { Mandato = mandato, NIF = nif, EstadoCobranca = estado };
            using (ISession s = new DB(cnn).GetSession())
            {
                // The filed batches set each mandate's last collection: M1 and M7 on 8 September,
                // and M2, M3 and M4 on 8 October. M7's last line was FNAL, and M4's carries a
                // reversal code.
                s.Insert(new RemessaBancaria { IdFicheiro = 1, DataCobranca = ultima.AddMonths(-1), LinhasRem = { linha("M1", "1", "FRST"), linha("M2", "2", "FRST"), linha("M7", "7", "FNAL") } });
                s.Insert(new RemessaBancaria { IdFicheiro = 2, DataCobranca = ultima, LinhasRem = { linha("M2", "2", "RCUR"), linha("M3", "3", "FRST"), new LinhasRemessasBanc { Mandato = "M4", EstadoCobranca = "RCUR", CodigoReversao = "RS01" } } });
                // ainda sem ficheiro: não conta como cobrança feita
                s.Insert(new RemessaBancaria { DataCobranca = ultima, LinhasRem = { linha("M5", "5", "FRST") } });
            }
            var fat = new FaturacaoService();
            // Starts non-empty, and the first valid batch leaves it empty, so each call refills
            // the list instead of appending.
            var erros = new List<string> { "antigo" };

            // Valid batch: 10 October is after every last collection, and M1 has history and is
            // RCUR. M5 and M6 have no filed history, so FRST is accepted.
            var rem = new RemessaBancaria { DataCobranca = ultima.AddDays(2), LinhasRem = { linha("M1", "1", "RCUR"), linha("M5", "5", "FRST"), linha("M6", "6", "FRST") } };
            Assert.Empty(fat.ValidaDataCobranca(rem, cnn, ref erros));
            Assert.Empty(erros);

            // M6 is FRST twice, M3's first collection was on 8 October, and M4's last line was
            // reversed, giving three messages. erros gets the matching tax numbers in message
            // order: 6, 3, 4.
            rem = new RemessaBancaria { DataCobranca = ultima.AddDays(2), LinhasRem = { linha("M2", "2", "RCUR"), linha("M3", "3", "RCUR"), linha("M4", "4", "RCUR"), linha("M6", "6", "FRST"), linha("M6", "6", "FRST") } };
            var msgs = fat.ValidaDataCobranca(rem, cnn, ref erros);
            Assert.Equal(3, msgs.Count);
            Assert.StartsWith("O Mandato NºM6, tem mais que uma cobrança INICIAL para 10-10-2024", msgs[0]);
            Assert.Contains("a partir de 12-10-2024", msgs[1]);
            Assert.Contains("Recomenda-se que se crie um novo mandato", msgs[2]);
            Assert.Equal(new[] { "6", "3", "4" }, erros);

            // 7 October is before the last collection on 8 October, which gives the first message.
            // The FRST lines for M2 and M3, both already collected, add one message each.
            rem = new RemessaBancaria { DataCobranca = ultima.AddDays(-1), LinhasRem = { linha("M2", "2", "RCUR"), linha("M2", "2", "FRST"), linha("M3", "3", "FRST") } };
            msgs = fat.ValidaDataCobranca(rem, cnn, ref erros);
            Assert.Equal(3, msgs.Count);
            Assert.Contains("A data de cobrança deve ser superior ou igual a 08-10-2024", msgs[0]);
            Assert.Contains("foi alterado para FRST", msgs[1]);
            Assert.Contains("Deve alterar este estado para RCUR", msgs[2]);

            // duas cobranças iniciais na data da remessa, também para um mandato com histórico
            rem = new RemessaBancaria { DataCobranca = ultima, LinhasRem = { linha("M3", "3", "FRST"), linha("M7", "7", "FRST"), linha("M7", "7", "FRST") } };
            msgs = fat.ValidaDataCobranca(rem, cnn, ref erros);
            // M7 is FRST twice on 8 October, and M3 already had its first collection that day.
            // This gives four messages, three of them for M7.
            Assert.Equal(4, msgs.Count);
            Assert.Contains("já tem uma cobrança inicial nesta data", msgs[1]);
            Assert.All(new[] { msgs[0], msgs[2], msgs[3] }, m => Assert.StartsWith("O Mandato NºM7, tem mais que uma cobrança INICIAL para 08-10-2024", m));
            Assert.Equal(new[] { "7", "3", "7", "7" }, erros);
        }
    }
}
