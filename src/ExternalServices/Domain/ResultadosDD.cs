using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe central dos resultados de débito direto 
    /// Apenas com implicações no caso da SEPA - Single Euro Payments Area
    /// </summary>
    public class ResultadosDD
    {
        /*** Group Header ***/
        /// <summary>
        /// Data da mensagem XML Data e Hora
        /// </summary>
        public string CreDtTm { get; set; }

        /// <summary>
        /// identificação do grupo de mensagens
        /// </summary>
        public string GrpMsgId { get; set; }

        /// <summary>
        /// Número de transações de dd
        /// </summary>
        public string GrpNumeroTansacoes { get; set; }

        /// <summary>
        /// O total de DD do lote de processamento
        /// </summary>
        public string GrpTotal { get; set; }


        /*** Payment Information ***/
        /// <summary>
        /// Códigos Válidos:
        /// ● CORE – Os lotes de pagamentos provêm através do ciclo normal de pagamentos.
        /// ● B2B – Os lotes de pagamentos provêm através do ciclo de pagamentos business-to- business.
        /// Processamento interbancário de SEPA Direct Debits2 56
        /// ● COR1 – Os lotes de pagamentos provêm através do ciclo normal de pagamentos , na
        /// modalidade COR1. Este código idica que o lote de pagamento de débito direto contém instruções
        /// a serem processadas em modo ágil, isto é, tem a indicação que o lote deve ser liquidado a D+1
        /// </summary>
        public string CodigoCabecalho { get; set; }

        /// <summary>
        /// Descrição do código de cabeçalho
        /// </summary>
        public string DescricaoCodigoCabecalho { get; set; }

        /// <summary>
        /// Código aplicado ao agrupamento da ação em questão
        /// macro<=>nota<=>consola. Para o débito direto deverá
        /// ser "MLIQ"
        /// </summary>
        public string CodigoLotePagamento { get; set; }

        /// <summary>
        /// Descrição do código aplicado ao lote de pagamento
        /// </summary>
        public string DescricaoCodigoLotePagamento { get; set; }

        /// <summary>
        /// identificação do lote de processamento
        /// </summary>
        public string ReferenciaDoc { get; set; }

        /// <summary>
        /// A categoria de finalidade do lote de pagamento
        /// </summary>
        public string CodigoMensagemServico { get; set; }

        /// <summary>
        /// Descrição da anterior
        /// </summary>
        public string MensagemCodigoMensagemServico { get; set; }       
        
        /// <summary>
        /// O código que identifica o motivo da sua
        /// introdução entre as ações de processamento de
        /// PAIN008.
        /// Valor :
        /// AG04 – número de transações excedente ao máximo
        /// por grupo de pagamentos
        /// </summary>
        public string CodigoMotivoReversao { get; set; }

        /// <summary>
        /// Descrição do motivo
        /// </summary>
        public string MensagemCodigoMotivoReversao { get; set; }

        /// <summary>
        /// Somatório da ocorrência com a tag <DbtCdt> do PAIN008
        /// Designa o total de todo o lote de pagamentos, por lote
        /// de pagamentos
        /// </summary>
        public string TotalLotePagto { get; set; }

        /// <summary>
        /// Data de liquidação, retirada da tag </IntrBkSttlmDt>
        /// </summary>
        public string DataCobranca { get; set; }
        
        /// <summary>
        /// Referência de tipo por lote, retirada da tag LcalInstrm/Cd
        /// </summary>
        public string TipoCobranca { get; set; }     

        /*** Detalhe de Operação do lote ***/
        /// <summary>
        ///  O identificador do Mandato não ser válido
        /// </summary>
        public string Mandato { get; set; }

        /// <summary>
        /// Nome do que recebe
        /// </summary>
        public string NomeDevedor { get; set; }

        /// <summary>
        /// IBAN do Devedor no lote
        /// </summary>
        public string IBANDev { get; set; }

        /// <summary>
        /// Código identificador do Recebedor do pagamento
        /// </summary>
        public string BICDev { get; set; }
        
        /// <summary>
        /// Data e hora do report da linha
        /// </summary>
        public DateTime DataHoraReport { get; set; }

        
        
        /// <summary>
        /// Nothing is initialised: every string stays null and DataHoraReport stays at
        /// DateTime.MinValue. Counts, totals and dates from the message (GrpNumeroTansacoes,
        /// GrpTotal, TotalLotePagto, DataCobranca and CreDtTm) are kept as raw text, so callers
        /// must parse them and handle null or malformed values. Only DataHoraReport is typed as a
        /// date.
        /// </summary>
        public ResultadosDD()
        {
        }
    }
}
