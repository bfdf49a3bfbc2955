using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Documento a criar no sistema de faturação, ou o documento criado que ele devolve
    /// </summary>
    public class Documento
    {
        public string IDdoc { get; set; }
        public string DocGuid { get; set; }
        public string TipoDocumento { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public string AnoEconomico { get; set; }
        public DateTime DataDoc { get; set; }
        public DateTime DataVencimento { get; set; }
        public DadosCliente Cliente { get; set; }
        public string NifResponsavel { get; set; }
        public List<LinhasDocumento> LinhasDoc { get; set; }
        public double TotalDocumento { get; set; }
        /// <summary>
        /// Quanto se paga, quando não é o total (nota de pagamento ou recibo parcial)
        /// </summary>
        public decimal? ValorPagar { get; set; }
        public bool NotaPagamento { get; set; }
        public string ModoPag { get; set; }
        public string MotivoEs { get; set; }
        public string Obs { get; set; }
        public string LinhaObs { get; set; }
        public string CDU_ANO { get; set; }
        public string CDU_TURMA { get; set; }
        public int RefIdAgenda { get; set; }
        public int RefIdResponsavel { get; set; }

        public Documento()
        {
            Cliente = new DadosCliente();
            LinhasDoc = new List<LinhasDocumento>();
        }

        public Documento(DadosCliente cliente, List<LinhasDocumento> linhas)
        {
            Cliente = cliente;
            LinhasDoc = linhas;
        }

        /// <summary>
        /// O documento já emitido, para o liquidar pelo valor a pagar
        /// </summary>
        public Documento(DocumentosHistorico doc) : this()
        {
            IDdoc = doc.Iddoc;
            TipoDocumento = doc.TipoDoc;
            Serie = doc.Serie;
            Numero = doc.NumDoc;
            DataDoc = doc.DataDoc;
            DataVencimento = doc.DataVenc;
            TotalDocumento = doc.ValorTotal;
            ValorPagar = (decimal)doc.ValorAPagar;
            ModoPag = doc.ModoPag;
            Cliente.CodEntidade = doc.Entidade;
            Cliente.Nome = doc.NomeEnt;
            Cliente.Nif = doc.NIF;
        }

        public Documento(DocumentosPendentes doc) : this()
        {
            IDdoc = doc.IdDoc;
            TipoDocumento = doc.TipoDoc;
            Serie = doc.Serie;
            Numero = doc.Numero;
            DataDoc = doc.DataDoc;
            DataVencimento = doc.DataVenc;
            TotalDocumento = doc.Total;
            ValorPagar = (decimal)doc.ValorAPagar;
            ModoPag = doc.ModoPag;
            Cliente.CodEntidade = doc.CodEntidade;
            Cliente.Nome = doc.NomeCliente;
            Cliente.Nif = doc.Nif;
            Cliente.NIFFaturacao = doc.NIFFaturacao;
            Cliente.NumProcesso = doc.NumProcesso;
        }

        /// <summary>
        /// Dá ao documento e às linhas os guids com que se confirma depois, no sistema de faturação, que foi
        /// criado; os das linhas ficam nas linhas da agenda
        /// </summary>
        public void AtribuiDadosDocumentoParaVerificacao()
        {
            if (string.IsNullOrEmpty(DocGuid))
                DocGuid = Guid.NewGuid().ToString();
            foreach (var l in LinhasDoc.FindAll(x => x.RefLinhaAgenda != null))
            {
                if (string.IsNullOrEmpty(l.RefLinhaAgenda.LinhaGuid))
                    l.RefLinhaAgenda.LinhaGuid = Guid.NewGuid().ToString();
                l.LinhaGuid = l.RefLinhaAgenda.LinhaGuid;
            }
        }
    }
}
