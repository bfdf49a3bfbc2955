using System;

namespace Faturacao.ExternalServices.Domain
{
    public class RelatorioProcessamentoDocs
    {
        /// <summary>
        /// Identificador do processamento
        /// </summary>
        public int IdAgenda { get; set; }
        /// <summary>
        /// Data em que foi feito o processamento da agenda
        /// </summary>
        public DateTime DataProcessamento { get; set; }
        /// <summary>
        /// The processing identifier is kept as text, not as a Guid, so its format is not enforced.
        /// </summary>
        public string GUIDProcessamento { get; set; }
        /// <summary>
        /// Número do documento
        /// </summary>
        public string IDDoc { get; set; }
        /// <summary>
        /// Tipo de Documento
        /// </summary>
        public string TipoDoc { get; set; }
        /// <summary>
        /// Serie do documento
        /// </summary>
        public string Serie { get; set; }
        /// <summary>
        /// Número do documento
        /// </summary>
        public int NumDoc { get; set; }
        /// <summary>
        /// Mensagem de erro ou anotações do SIGE
        /// </summary>
        public string Mensagem { get; set; }
        /// <summary>
        /// Nome do cliente do documento
        /// </summary>
        public string NomeCli { get; set; }
        /// <summary>
        /// NIF DO CLIENTE
        /// </summary>
        public string NIF { get; set; }
        /// <summary>
        /// Indica se foi processado com sucesso
        /// </summary>
        public bool Sucesso { get; set; }
        /// <summary>
        /// Data de emissão do documento
        /// </summary>
        public DateTime DataDoc { get; set; }
        /// <summary>
        /// Número de funcionário que gerou o documento
        /// </summary>
        public string IDUtilizador { get; set; }

        public double TotalDocumento { get; set; }

        /// <summary>
        /// DataDoc comes before IDDoc here, unlike the property order, so positional callers must
        /// follow this order. All values are copied unchecked.
        /// </summary>
        public RelatorioProcessamentoDocs(int IdAgenda, DateTime DataProcessamento, string GUIDProcessamento,DateTime DataDoc ,string IDDoc, string TipoDoc, string Serie, int NumDoc, string Mensagem, string NomeCli, string NIF, bool Sucesso, string IDUtilizador, double TotalDocumento)
        {
            this.IdAgenda = IdAgenda;
            this.DataProcessamento = DataProcessamento;
            this.GUIDProcessamento = GUIDProcessamento;
            this.DataDoc = DataDoc;
            this.IDDoc = IDDoc;
            this.TipoDoc = TipoDoc;
            this.Serie = Serie;
            this.NumDoc = NumDoc;
            this.Mensagem = Mensagem;
            this.NomeCli = NomeCli;
            this.NIF = NIF;
            this.Sucesso = Sucesso;
            this.IDUtilizador = IDUtilizador;
            this.TotalDocumento = TotalDocumento;
        }

        /// <summary>
        /// Uses the same "type series/number" label as Liquidacao. For example, TipoDoc "FT", Serie
        /// "B" and NumDoc 3 give "FT B/3".
        /// </summary>
        public string GetNomeDoc()
        {
            return $"{TipoDoc} {Serie}/{NumDoc}";
        }

        
    }
}
