using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Models.Agenda
{
    /// <summary>
    /// Linha da agenda de pagamentos: um produto a faturar numa data a um responsável. IDdoc e DescricaoDocumento
    /// ficam preenchidos quando a linha é faturada; IdDocNC e DescrNC quando é creditada
    /// </summary>
    [Schema("dbo")]
    [Alias("FATURACAO_LinhaAgenda")]
    public class LinhaAgenda : BaseModel
    {
        [AutoIncrement, PrimaryKey]
        public int ID { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }
        public int AgendaID { get; set; }
        public int IdPlano { get; set; }
        public int IdProduto { get; set; }
        public string NomeProd { get; set; }
        public string Descricao { get; set; }
        public string Referencia { get; set; }
        public double Iva { get; set; }
        public DateTime DataFaturacaoEsperada { get; set; }
        public double Valor { get; set; }
        public int IdResponsavel { get; set; }
        public DateTime DataAplicavel { get; set; }
        public double Desconto { get; set; }
        public string IDdoc { get; set; }
        /// <summary>
        /// Valor antes do desconto
        /// </summary>
        public double PrSD { get; set; }
        public double Quantidade { get; set; }
        /// <summary>
        /// A linha leva nota de crédito, de ValorNC, na data DataPrevNC
        /// </summary>
        public bool NC { get; set; }
        public double ValorNC { get; set; }
        public string IdDocNC { get; set; }
        public DateTime DataPrevNC { get; set; }
        public bool LinhaNotaCredito { get; set; }
        public string IdDocProForma { get; set; }
        public string DescrNC { get; set; }
        public double TxDescontoNC { get; set; }
        /// <summary>
        /// Linha faturada de um plano que foi retirado da agenda
        /// </summary>
        public bool PlanoRemovido { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public string ModoPag { get; set; }
        /// <summary>
        /// Guid da linha no documento em que foi faturada
        /// </summary>
        public string LinhaGuid { get; set; }
        public string DescricaoDocumento { get; set; }
        public string Obs { get; set; }
        public double PrecoUnitario { get; set; }
        public bool QuantVariavel { get; set; }

        public LinhaAgenda()
        {
            NomeProd = Descricao = Referencia = IDdoc = IdDocNC = IdDocProForma = DescrNC = TipoDoc = Serie = ModoPag = LinhaGuid = DescricaoDocumento = Obs = "";
        }

        public LinhaAgenda(int id, int agendaID, int idPlano, int idProduto, string nomeProd, string descricao, string referencia, double iva, DateTime dataFaturacaoEsperada,
            double valor, int idResponsavel, DateTime dataAplicavel, double desconto, string iDdoc, double prSD, double quantidade, bool nC, double valorNC, string idDocNC,
            DateTime dataPrevNC, bool linhaNotaCredito, string idDocProForma, string descrNC, double txDescontoNC, bool planoRemovido, string tipoDoc, string serie,
            string modoPag, string linhaGuid, string descricaoDocumento, string obs, double precoUnitario, bool quantVariavel)
        {
            ID = id;
            AgendaID = agendaID;
            IdPlano = idPlano;
            IdProduto = idProduto;
            NomeProd = nomeProd;
            Descricao = descricao;
            Referencia = referencia;
            Iva = iva;
            DataFaturacaoEsperada = dataFaturacaoEsperada;
            Valor = valor;
            IdResponsavel = idResponsavel;
            DataAplicavel = dataAplicavel;
            Desconto = desconto;
            IDdoc = iDdoc;
            PrSD = prSD;
            Quantidade = quantidade;
            NC = nC;
            ValorNC = valorNC;
            IdDocNC = idDocNC;
            DataPrevNC = dataPrevNC;
            LinhaNotaCredito = linhaNotaCredito;
            IdDocProForma = idDocProForma;
            DescrNC = descrNC;
            TxDescontoNC = txDescontoNC;
            PlanoRemovido = planoRemovido;
            TipoDoc = tipoDoc;
            Serie = serie;
            ModoPag = modoPag;
            LinhaGuid = linhaGuid;
            DescricaoDocumento = descricaoDocumento;
            Obs = obs;
            PrecoUnitario = precoUnitario;
            QuantVariavel = quantVariavel;
        }

        /// <summary>
        /// Valor da linha pela quantidade ao preço unitário, na percentagem dada (a parte do responsável), com o desconto
        /// </summary>
        public void CalculaValorFinalQuantidadeVariavel(double percentagem)
        {
            PrSD = PrecoUnitario * Quantidade * percentagem / 100;
            Valor = PrSD * (1 - Desconto / 100);
        }
    }
}
