/*
 * Builds one direct debit batch with a first-time block of two debits and a recurring block of
 * one. CEPAservice writes that batch as a pain.008.001.02 file and as a string, and both go
 * through SEPAValidator. Valida hooks the validator's MostraResultados event and returns the last
 * message it carried. An empty string means the document passed, and a message starting with Erro
 * or Aviso names the fault and its line. The error test edits the generated text line by line and
 * checks that each report points at the line where the fault sits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Faturacao.DBASE.Services.Financeiro;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;
using Xunit;
using static Faturacao.ExternalServices.Domain.DadosFicheiroBanco;

namespace Faturacao.Tests
{
    public class SEPATests
    {
        /// <summary>
        /// Every element lookup in the generated document needs this namespace; a bare name such as
        /// GrpHdr would match nothing.
        /// </summary>
        private static readonly XNamespace NS = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";

        private static DadosFicheiroBanco Dados()
        {
            var aut = new DateTime(2024, 9, 2);
            // Each movement's sequence type matches the block it is placed in; amounts 45.5 and
            // 30.25 give this block the total 75.75 checked below.
            var frst = new List<InformacaoPagamento.Movimentos>
            {
                new InformacaoPagamento.Movimentos("DE89370400440532013000", "COBADEFFXXX", 45.5, "MD0001", aut, "Ana Sousa", "FA 2024/15", "CORE", "FRST"),
                new InformacaoPagamento.Movimentos("PT50000201231234567890154", "CGDIPTPL", 30.25, "MD0002", aut, "Rui Lima", "FA 2024/16", "CORE", "FRST")
            };
            var rcur = new List<InformacaoPagamento.Movimentos>
            {
                new InformacaoPagamento.Movimentos("PT50000201231234567890154", "CGDIPTPL", 40.5, "MD0003", aut, "Rita Lima", "FA 2024/17", "CORE", "RCUR")
            };
            var cobranca = new DateTime(2024, 10, 8);
            var pagamentos = new List<InformacaoPagamento>
            {
                new InformacaoPagamento("FRST", "20241001090000000-FRST-1", cobranca, "Escola Exemplo", "PT50000201231234567890154", "CGDIPTPL", "PT12ZZZ123456", frst),
                new InformacaoPagamento("RCUR", "20241001090000000-RCUR-1", cobranca, "Escola Exemplo", "PT50000201231234567890154", "CGDIPTPL", "PT12ZZZ123456", rcur)
            };
            // The message identifier is the creation timestamp written as digits, and each block
            // identifier above extends it with its sequence type and a counter.
            return new DadosFicheiroBanco(new DateTime(2024, 10, 1, 9, 0, 0), "20241001090000000", "Escola Exemplo", pagamentos);
        }

        private static string Valida(Action<SEPAValidator> valida)
        {
            string mensagem = null;
            var validador = new SEPAValidator();
            // The message arrives as the event's sender, not in the event arguments, and a later
            // message overwrites an earlier one; if the event is never raised the result stays
            // null and the equality checks fail.
            validador.MostraResultados += (s, e) => mensagem = (string)s;
            valida(validador);
            return mensagem;
        }

        [Fact]
        public void CEPAservice_FicheiroEPrevisaoSaoAceitesPeloValidador()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "PAIN008.xml");
            var cepa = new CEPAservice();
            cepa.GeraFicheiroSEPA(Dados(), path, "500100200", "123456");
            // Dados is called again so each generator gets its own data; the same two extra
            // arguments go to both calls so their output can be compared.
            string xml = cepa.GeraFicheiroSEPA_XML(Dados(), "500100200", "123456");

            Assert.Equal("", Valida(v => v.ValidarSEPA(path)));
            Assert.Equal("", Valida(v => v.ValidarSEPA_XML(xml)));
            var doc = XDocument.Load(path);
            // XDocument.ToString leaves out the XML declaration, so the string form must match the
            // file's content apart from that line.
            Assert.Equal(xml, doc.ToString());
            var grupo = doc.Descendants(NS + "GrpHdr").Single();
            Assert.Equal("3", grupo.Element(NS + "NbOfTxs").Value);
            // Worked total: 45.5 + 30.25 + 40.5 = 116.25 over the three transactions counted
            // above.
            Assert.Equal("116.25", grupo.Element(NS + "CtrlSum").Value);
            Assert.Equal(new[] { "FRST", "RCUR" }, doc.Descendants(NS + "SeqTp").Select(x => x.Value));
            // Block totals are written with two decimals, so the single recurring debit of 40.5
            // shows as 40.50.
            Assert.Equal(new[] { "75.75", "40.50" }, doc.Descendants(NS + "PmtInf").Select(x => x.Element(NS + "CtrlSum").Value));
        }

        [Fact]
        public void ValidarSEPA_ReportaCadaErroComASuaLinha()
        {
            var linhas = new CEPAservice().GeraFicheiroSEPA_XML(Dados(), "500100200", "123456").Split('\n').ToList();
            // Gives the 1-based number of the first line containing the text in the unedited
            // document, or 0 when no line does.
            Func<string, int> linha = texto => linhas.FindIndex(x => x.Contains(texto)) + 1;

            // falta a identificação da mensagem: o erro cai no elemento que vem no seu lugar
            var semMsgId = linhas.Where(x => !x.Contains("<MsgId>")).ToList();
            // With the MsgId line gone every later line moves up one, so CreDtTm now sits on the
            // line number MsgId had, and that is the line the error must report.
            string msg = Valida(v => v.ValidarSEPA_XML(string.Join("\n", semMsgId)));
            Assert.StartsWith("Erro: ", msg);
            Assert.Contains("CreDtTm", msg);
            Assert.Contains("Linha: " + linha("<MsgId>") + "\r\n", msg);

            // a data de cobrança fora do seu lugar
            var foraDeOrdem = new List<string>(linhas);
            string data = foraDeOrdem.First(x => x.Contains("<ReqdColltnDt>"));
            foraDeOrdem.Remove(data);
            // linha returns a 1-based number, used here as a 0-based index, so the date lands
            // directly after PmtInfId; that line keeps its place because the removed date came
            // later in the document.
            foraDeOrdem.Insert(linha("<PmtInfId>"), data);
            msg = Valida(v => v.ValidarSEPA_XML(string.Join("\n", foraDeOrdem)));
            Assert.Contains("ReqdColltnDt", msg);
            Assert.Contains("Linha: " + (linha("<PmtInfId>") + 1) + "\r\n", msg);

            // outra versão da mensagem não é dada como válida
            msg = Valida(v => v.ValidarSEPA_XML(string.Join("\n", linhas).Replace("pain.008.001.02", "pain.008.001.03")));
            Assert.StartsWith("Aviso: ", msg);
            Assert.Contains("Linha: 1\r\n", msg);

            // IBAN do devedor mal escrito, num ficheiro
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "PAIN008.xml");
            // Only the letters of one debtor's IBAN are lowered, so the file must give exactly one
            // error, on the line that held the upper-case IBAN.
            File.WriteAllText(path, string.Join("\n", linhas).Replace("DE89370400440532013000", "de89370400440532013000"));
            msg = Valida(v => v.ValidarSEPA(path));
            Assert.StartsWith("Erro: ", msg);
            Assert.Contains("de89370400440532013000", msg);
            Assert.Contains("Linha: " + linha("DE89370400440532013000") + "\r\n", msg);
            // msg starts with the separator, so the empty first piece is dropped and a single
            // remaining piece means exactly one error was reported.
            Assert.Single(msg.Split("Erro: ", StringSplitOptions.RemoveEmptyEntries));
            // lido, o ficheiro fica livre
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
    }
}
