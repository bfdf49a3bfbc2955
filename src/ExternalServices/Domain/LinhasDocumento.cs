using Faturacao.DBASE.Models.Agenda;
using Newtonsoft.Json;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Linha de um documento a criar no sistema de faturação
    /// </summary>
    public class LinhasDocumento
    {
        public string Referencia { get; set; }
        public string Descricao { get; set; }
        public double PrecoUnitario { get; set; }
        public double Iva { get; set; }
        public double TaxaIva { get; set; }
        public string CodigoIva { get; set; }
        public double Desconto { get; set; }
        public double Quantidade { get; set; }
        public bool QuantVariavel { get; set; }
        public double Valor { get; set; }
        /// <summary>
        /// Linha só de texto, sem artigo nem valor
        /// </summary>
        public bool LinhaComentario { get; set; }
        public string LinhaGuid { get; set; }
        /// <summary>
        /// A linha da agenda de onde veio (não vai para o serviço)
        /// </summary>
        [JsonIgnore]
        public LinhaAgenda RefLinhaAgenda { get; set; }

        public LinhasDocumento()
        {
        }

        public LinhasDocumento(string referencia, string descricao, double precoUnitario, double iva, double desconto, double quantidade, bool quantVariavel, double valor)
        {
            Referencia = referencia;
            Descricao = descricao;
            PrecoUnitario = precoUnitario;
            Iva = iva;
            Desconto = desconto;
            Quantidade = quantidade;
            QuantVariavel = quantVariavel;
            Valor = valor;
        }
    }
}
