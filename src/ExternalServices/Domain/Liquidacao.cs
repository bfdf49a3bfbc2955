using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe que representa uma liquidação. No caso desta liquidação apenas se pretende obter os recibos e as notas de credito... Não serão 
    /// Obtidas as faturas. As faturas em conta corrente não estão a ser consideradas como dívida.
    /// </summary>
    public class Liquidacao
    {
        /// <summary>
        /// Every text field except NIF starts as an empty string, so callers can concatenate or
        /// compare without null checks. NIF stays null, the three dates stay at DateTime.MinValue
        /// and Anulado stays false.
        /// </summary>
        public string NomeCli { get; set; }//nome do cliente
        public string IdRecibo { get; set; }//identificador do recibo
        public string Entidade { get; set; }//entidade, não confundir com o programa... de facto é quem paga... o Papá, a Mamã o AVÔ, etc ...
        public DateTime DataDoc { get; set; }//data do recibo
        public string TipoDoc { get; set; }//tipo de documento pode ser: NC - nota de crédito ou RE - recibo
        public string Serie { get; set; }//serie do recibo ou nota de crédito
        public int NumDoc { get; set; }//numero do recibo ou da nota de crédito
        public double Valor { get; set; }// sempre positivo, é preciso ter em atenção o tipo do documento (NC ou RE)
        public DateTime DataAtualizacao { get; set; }
        public string ModoPag { get; set; }//modo de pagamento
        public string Obs { get; set; }//observações
        public DateTime DataIntro { get; set; }//data da introdução
        public string NIF { get; set; }//NIF do cliente
        public bool Anulado { get; set; }

        /// <summary>
        /// Contrutor
        /// </summary>
        public Liquidacao()
        {
            this.NomeCli = "";
            this.IdRecibo = "";
            this.Entidade = "";
            this.TipoDoc = "";
            this.Serie = "";
            this.ModoPag = "";
            this.Obs = "";
        }

        /// <summary>
        /// Contrutor com parametrização
        /// </summary>
        public Liquidacao(string NomeCli, string NIF, string IdRecibo, string Entidade, DateTime DataDoc, string TipoDoc, string Serie, int NumDoc, double Valor, DateTime DataAtualizacao, string ModoPag, string Obs, DateTime DataIntro)
        {
            // This constructor copies every value as given, with no null or range check. Anulado
            // is not a parameter, so it stays false until set.
            this.NomeCli = NomeCli;
            this.NIF = NIF;
            this.IdRecibo = IdRecibo;
            this.Entidade = Entidade;
            this.DataDoc = DataDoc;
            this.TipoDoc = TipoDoc;
            this.Serie = Serie;
            this.NumDoc = NumDoc;
            this.Valor = Valor;
            this.DataAtualizacao = DataAtualizacao;
            this.ModoPag = ModoPag;
            this.Obs = Obs;
            this.DataIntro = DataIntro;
        }

        /// <summary>
        /// Builds a display label in the form "type series/number". For example, TipoDoc "RE",
        /// Serie "A" and NumDoc 12 give "RE A/12". A null part becomes an empty string in the
        /// concatenation.
        /// </summary>
        public string GetNomeDoc()
        {
            return TipoDoc + " " + Serie + "/" + NumDoc;
        }
    }
}
