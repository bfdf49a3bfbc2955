namespace Faturacao.ExternalServices.Domain
{
/// <summary>
/// Classe que representa um movimento de uma conta - LQ_MOV_BANC_CONTA
/// </summary>
    public class MovimentoBancConta
    {
        /// <summary>
        /// Codigo do Movimento
        /// </summary>
        public string CodMov { get; set; }

        /// <summary>
        /// Conta a qual o movimento pertence
        /// </summary>
        public string ContaBanc { get; set; }

        /// <summary>
        /// Construtor
        /// </summary>
        public MovimentoBancConta()
        {

        }

        /// <summary>
        /// Construtor com parâmetros
        /// </summary>
        /// <param name="codMov">Código do Movimento</param>
        /// <param name="contabanco">Conta</param>
        public MovimentoBancConta(string codMov, string contabanco)
        {
            // Both values are stored as given. The parameterless constructor leaves CodMov and
            // ContaBanc null.
            CodMov = codMov;
            ContaBanc = contabanco;
        }
    }
}
