using System;
using System.Collections.Generic;
using System.Linq;
using SisoDb;

namespace Faturacao.API.V1
{
    /// <summary>
    /// Planos de pagamento: os produtos e as datas a faturar que se aplicam às agendas
    /// </summary>
    public class PlanosDePagamento : API
    {
        public PlanosDePagamento(string identCnn) : base(identCnn) { }

        public PlanoPagamento Get(int idPlano)
        {
            using (ISession session = DB.GetSession())
                return session.GetById<PlanoPagamento>(idPlano);
        }

        public List<PlanoPagamento> GetPorIds(List<int> ids)
        {
            using (ISession session = DB.GetSession())
                return session.Query<PlanoPagamento>().Where(x => ids.Contains(x.Id)).ToList();
        }

        public Dictionary<int, PlanoPagamento> GetDcPorIds(List<int> ids)
        {
            return GetPorIds(ids).ToDictionary(x => x.Id);
        }

        public Dictionary<int, string> GetDictIdPlanoDescricao(int anoLetivo)
        {
            using (ISession session = DB.GetSession())
                return session.Query<PlanoPagamento>().Where(x => x.AnoLetivo == anoLetivo).ToList().ToDictionary(x => x.Id, x => x.Nome);
        }
    }

    public class PlanoPagamento
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public int AnoLetivo { get; set; }
        public List<LinhasPlano> LinhasPlano { get; set; }
        /// <summary>
        /// Série a usar por tipo de documento nos documentos deste plano
        /// </summary>
        public Dictionary<string, string> SeriesTipoDoc { get; set; }

        public PlanoPagamento()
        {
            LinhasPlano = new List<LinhasPlano>();
            SeriesTipoDoc = new Dictionary<string, string>();
        }

        /// <summary>
        /// A série do plano para o tipo de documento, ou a série por defeito quando o plano não tem
        /// </summary>
        public string EscolheSeriePlano(string tipoDocumento, string seriePorDefeito)
        {
            string serie;
            if (SeriesTipoDoc.TryGetValue(tipoDocumento, out serie) && !string.IsNullOrEmpty(serie))
                return serie;
            return seriePorDefeito;
        }
    }

    /// <summary>
    /// Produto de um plano, a faturar numa data enquanto for aplicável
    /// </summary>
    public class LinhasPlano
    {
        public int IdProduto { get; set; }
        public string NomeProduto { get; set; }
        public string Descricao { get; set; }
        public string Referencia { get; set; }
        public double Iva { get; set; }
        public double Valor { get; set; }
        public double Desconto { get; set; }
        public double PrSD { get; set; }
        public DateTime DataFaturacaoEsperada { get; set; }
        public DateTime AplicavelAte { get; set; }
        public bool NotaCredito { get; set; }
        public double ValorNC { get; set; }
        public DateTime DataPrevNC { get; set; }
        public double TxDescontoNC { get; set; }
    }
}
