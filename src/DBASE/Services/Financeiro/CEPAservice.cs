/*
 * Builds a SEPA direct-debit initiation message in the pain.008.001.02 format from
 * DadosFicheiroBanco, either saved to a path or returned as text. CriaDocumento first lays out the
 * group header with the totals of all movements. It then adds one PmtInf block per payment lot,
 * with the creditor's account and scheme id and one DrctDbtTxInf per movement. The helpers E,
 * Identificacao and Valor keep every element in the pain.008 namespace, build the nested
 * identification blocks and format amounts.
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.DBASE.Services.Financeiro
{
    /// <summary>
    /// Escreve as cobranças por débito direto no ficheiro pain.008.001.02 que vai para o banco
    /// </summary>
    public class CEPAservice
    {
        /// <summary>
        /// Namespace given to every element, which the pain.008 schema requires of the Document.
        /// </summary>
        private static readonly XNamespace NS = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";

        public void GeraFicheiroSEPA(DadosFicheiroBanco Dados, string PathFile, string NifEscola, string IdCredor)
        {
            // Save writes the XML declaration with the content, while ToString in the method below
            // returns the elements without it.
            CriaDocumento(Dados, NifEscola, IdCredor).Save(PathFile);
        }

        public string GeraFicheiroSEPA_XML(DadosFicheiroBanco Dados, string NifEscola, string IdCredor)
        {
            return CriaDocumento(Dados, NifEscola, IdCredor).ToString();
        }

        /// <summary>
        /// Cabeçalho com o total das cobranças, e um bloco por lote com o credor e as suas cobranças
        /// </summary>
        private XDocument CriaDocumento(DadosFicheiroBanco Dados, string NifEscola, string IdCredor)
        {
            // Flattens the movements of every lot so the header counts and sums them all: two lots
            // of 3 and 2 movements give NbOfTxs 5.
            var movs = Dados.Pagamentos.SelectMany(x => x.ListaMovimentos).ToList();
            // Element order follows the pain.008 sequence. A lot's LclInstrm code is taken from
            // its first movement, so a lot with no movements throws here. Each movement's
            // Referencia serves as both the end-to-end id and the remittance text.
            return new XDocument(new XDeclaration("1.0", "utf-8", null),
                E("Document", E("CstmrDrctDbtInitn",
                    E("GrpHdr",
                        E("MsgId", Dados.MsgId),
                        E("CreDtTm", Dados.DataCriacao.ToString("yyyy-MM-ddTHH:mm:ss")),
                        E("NbOfTxs", movs.Count),
                        E("CtrlSum", Valor(movs.Sum(x => x.Valor))),
                        E("InitgPty", E("Nm", Dados.NomeCredor), Identificacao("OrgId", NifEscola))),
                    Dados.Pagamentos.Select(p => E("PmtInf",
                        E("PmtInfId", p.IdPagamento),
                        E("PmtMtd", "DD"),
                        E("NbOfTxs", p.ListaMovimentos.Count),
                        E("CtrlSum", Valor(p.ListaMovimentos.Sum(x => x.Valor))),
                        E("PmtTpInf", E("SvcLvl", E("Cd", "SEPA")), E("LclInstrm", E("Cd", p.ListaMovimentos[0].TipoCobranca)), E("SeqTp", p.TipoSequencia)),
                        E("ReqdColltnDt", p.DataCobranca.ToString("yyyy-MM-dd")),
                        E("Cdtr", E("Nm", p.NomeCredor), Identificacao("OrgId", IdCredor)),
                        E("CdtrAcct", E("Id", E("IBAN", p.IBANCredor))),
                        E("CdtrAgt", E("FinInstnId", E("BIC", p.BICCredor))),
                        E("ChrgBr", "SLEV"),
                        E("CdtrSchmeId", Identificacao("PrvtId", p.NumSEPA, E("SchmeNm", E("Prtry", "SEPA")))),
                        p.ListaMovimentos.Select(m => E("DrctDbtTxInf",
                            E("PmtId", E("EndToEndId", m.Referencia)),
                            E("InstdAmt", new XAttribute("Ccy", "EUR"), Valor(m.Valor)),
                            E("DrctDbtTx", E("MndtRltdInf", E("MndtId", m.Mandato), E("DtOfSgntr", m.DataAutorizacao.ToString("yyyy-MM-dd")))),
                            E("DbtrAgt", E("FinInstnId", E("BIC", m.BIC))),
                            E("Dbtr", E("Nm", m.NomeCliente)),
                            E("DbtrAcct", E("Id", E("IBAN", m.IBAN))),
                            E("RmtInf", E("Ustrd", m.Referencia)))))))));
        }

        private static XElement E(string nome, params object[] conteudo)
        {
            // Prefixing NS puts the element in the message namespace; params lets content mix
            // child elements, attributes and plain values.
            return new XElement(NS + nome, conteudo);
        }

        private static XElement Identificacao(string tipo, string id, params object[] esquema)
        {
            // Identificacao("OrgId", "123") gives Id/OrgId/Othr/Id holding 123. Extra esquema
            // elements land inside Othr after that Id, as SchmeNm does for the creditor scheme id.
            return E("Id", E(tipo, E("Othr", E("Id", id), esquema)));
        }

        private static string Valor(double valor)
        {
            // Always two decimals with a dot, whatever the machine culture: 12.5 becomes "12.50"
            // and 1234 becomes "1234.00", with no thousands separator.
            return valor.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
