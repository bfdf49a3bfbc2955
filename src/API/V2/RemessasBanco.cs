using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.ExternalServices.Domain;
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// Uma remessa de cobranças por débito direto, com uma linha por documento a cobrar
    /// </summary>
    public class RemessaBancaria
    {
        public int Id { get; set; }
        public int Ano { get; set; }
        public int IdFicheiro { get; set; }
        public DateTime DataCobranca { get; set; }
        public List<LinhasRemessasBanc> LinhasRem { get; set; }

        public RemessaBancaria()
        {
            LinhasRem = new List<LinhasRemessasBanc>();
        }
    }

    public class LinhasRemessasBanc
    {
        public string NIF { get; set; }
        public string NomeCliente { get; set; }
        public string IBAN { get; set; }
        public string SwiftBIC { get; set; }
        public string Mandato { get; set; }
        public DateTime DataAutorizacao { get; set; }
        public string Referencia { get; set; }
        public double TotalDocumento { get; set; }
        /// <summary>
        /// Instrumento da cobrança (CORE, B2B)
        /// </summary>
        public string TipoCobranca { get; set; }
        /// <summary>
        /// Tipo de sequência (FRST, RCUR)
        /// </summary>
        public string EstadoCobranca { get; set; }
        /// <summary>
        /// Motivo da devolução pelo banco (RS01, ...), quando a houve
        /// </summary>
        public string CodigoReversao { get; set; }
    }

    /// <summary>
    /// A última cobrança de um mandato
    /// </summary>
    public class EstadoCobranca
    {
        public DateTime DataCobranca { get; set; }
        public string EstadoTipoCobranca { get; set; }
        public string CodigoReversao { get; set; }
    }

    public class RemessasBanco : API
    {
        private readonly string CnnIdent;

        public RemessasBanco(string cnnIdent) : base(cnnIdent) { CnnIdent = cnnIdent; }

        /// <summary>
        /// Guarda a remessa do ano com uma linha por documento de quem tem mandato ativo. Paga o
        /// responsável do documento, ou o próprio cliente; a primeira cobrança de um mandato é FRST.
        /// Sem linhas, nada se guarda.
        /// </summary>
        public RemessaBancaria ProcessaRemBancariaAgendaDocs(int Ano, List<Documento> Docs, DateTime DataVencimento, AcessoServico acesso)
        {
            var mandatos = new MandatosCliente(CnnIdent).GetAtivos();
            var ultimas = GetInformacaoMandatosUltimaCobranca();
            var rem = new RemessaBancaria { Ano = Ano, DataCobranca = DataVencimento };
            foreach (var doc in Docs)
            {
                string nif = string.IsNullOrEmpty(doc.NifResponsavel) ? doc.Cliente.Nif : doc.NifResponsavel;
                var mandato = mandatos.Find(x => x.NIF == nif);
                if (mandato == null) continue;
                rem.LinhasRem.Add(new LinhasRemessasBanc
                {
                    NIF = nif,
                    NomeCliente = mandato.NomeCliente,
                    IBAN = mandato.IBAN,
                    SwiftBIC = mandato.BIC,
                    Mandato = mandato.GetMandatoStr(),
                    DataAutorizacao = mandato.DataAutorizacao,
                    Referencia = doc.TipoDocumento + " " + doc.Serie + "/" + doc.Numero,
                    TotalDocumento = doc.TotalDocumento,
                    TipoCobranca = "CORE",
                    EstadoCobranca = ultimas.ContainsKey(mandato.GetMandatoStr()) ? "RCUR" : "FRST"
                });
            }
            if (rem.LinhasRem.Count == 0) return rem;
            using (ISession session = DB.GetSession())
                session.Insert(rem);
            return rem;
        }

        /// <summary>
        /// Liga a remessa guardada ao seu ficheiro e devolve-a com as linhas
        /// </summary>
        public RemessaBancaria UpdateIdFicheiro(RemessaBancaria rem, int idFicheiro)
        {
            using (ISession session = DB.GetSession())
            {
                var guardada = session.GetById<RemessaBancaria>(rem.Id);
                guardada.IdFicheiro = idFicheiro;
                session.Update(guardada);
                return guardada;
            }
        }

        /// <summary>
        /// Por nº de mandato, a última cobrança das remessas já enviadas em ficheiro
        /// </summary>
        public Dictionary<string, EstadoCobranca> GetInformacaoMandatosUltimaCobranca()
        {
            var res = new Dictionary<string, EstadoCobranca>();
            using (ISession session = DB.GetSession())
            {
                foreach (var rem in session.Query<RemessaBancaria>().Where(x => x.IdFicheiro != 0).OrderBy(x => x.DataCobranca))
                    foreach (var linha in rem.LinhasRem)
                        res[linha.Mandato] = new EstadoCobranca { DataCobranca = rem.DataCobranca, EstadoTipoCobranca = linha.EstadoCobranca, CodigoReversao = linha.CodigoReversao };
            }
            return res;
        }
    }
}
