namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe que representa a validação do agendamento dos produtos no SIGE
    /// </summary>
    public class ResultadosFaturacao
    {
        /// <summary>
        /// Identificador do Documento
        /// </summary>
        public string IdDoc { get; set; }

        /// <summary>
        /// Identificador do Produto do documento
        /// </summary>
        public string Produto { get; set; }

        /// <summary>
        /// Designação do Produto
        /// </summary>
        public string DescricaoProd { get; set; }

        /// <summary>
        /// Sucesso do Agendamento
        /// </summary>
        public bool Sucesso { get; set; }

        /// <summary>
        /// Texto Descritivo do Status do Agendamento
        /// </summary>
        public string Mensagem { get; set; }

        /// <summary>
        /// Entidade associada ao produto e a não ser que exista qualquer erro, tem o mesmo valor para todos
        /// </summary>
        public string Entidade { get; set; }

        /// <summary>
        /// NIF associado ao produto e a não ser que exista qualquer erro, tem o mesmo valor para todos
        /// </summary>
        public string Nif { get; set; }

        /// <summary>
        /// Documento associado ao produto, não existe normalmente, mas caso exista, como recibo e estava pago por conta corrente... é diferente
        /// alem disso, também aplica descontos e valores aproximados, por isso esta associado ao valor final do produto
        /// </summary>
        public string Documento { get; set; }

        /// <summary>
        /// Tipo de Documento
        /// </summary>
        public string TipoDoc { get; set; }

        /// <summary>
        /// Serie associada ao documento
        /// </summary>
        public string Serie { get; set; }

        /// <summary>
        /// Número do documento
        /// </summary>
        public int Numero { get; set; }
        /// <summary>
        /// Calor do produto com iva
        /// </summary>
        public double Valor { get; set; }
        /// <summary>
        /// Numero de processo do aluno, usado para mostrar na web
        /// </summary>
        public int NumeroProcesso { get; set; }
        /// <summary>
        /// Taxa de iva
        /// </summary>
        public double TaxaIVA { get; set; }
        /// <summary>
        /// Codigo da entidade, usado para emitir o documento
        /// </summary>
        public string CodEntidade { get; set; }
        /// <summary>
        /// Tipo do documento exteranal (interno nosso), usado por exemplo para permitir enviar a nota de credito como uma factura
        /// </summary>
        public string TipoDocExtenal { get; set; }

        /// <summary>
        /// The parameter order differs from the property order. The first parameter fills Produto,
        /// IdDoc comes after Documento and Numero comes before Serie, so positional callers must
        /// match exactly. Valor, NumeroProcesso and TaxaIVA are not parameters and stay 0 until
        /// assigned. There is no parameterless constructor, so every instance goes through this
        /// one.
        /// </summary>
        public ResultadosFaturacao(string Prod, string DescricaoProd, bool Sucesso, string Mensagem, string Entidade, string Nif, string Documento, string IdDoc, string TipoDoc , int Numero , string Serie, string CodEntidade, string TipoDocExtenal)
        {
            this.Produto = Prod;
            this.DescricaoProd = DescricaoProd;
            this.Sucesso = Sucesso;
            this.Mensagem = Mensagem;
            this.Entidade = Entidade;
            this.Nif = Nif;
            this.Documento = Documento;
            this.IdDoc = IdDoc;
            this.TipoDoc = TipoDoc;
            this.Numero = Numero;
            this.Serie = Serie;
            this.CodEntidade = CodEntidade;
            this.TipoDocExtenal = TipoDocExtenal;
        }
    }
}
