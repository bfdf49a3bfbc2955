/*
 * Carries a description with a number and a plan id, filled by the constructor; all three
 * properties stay publicly settable.
 */
using Newtonsoft.Json;


namespace Faturacao.DTOs
{
    public class DescricaoRepeticoes
    {
        public string Descricao { get; set; }
        public int Numero { get; set; }
        public int IdPlano { get; set; }

        /// <summary>
        /// Stores the arguments without checks, so null or negative values pass through unchanged.
        /// </summary>
        public DescricaoRepeticoes(string descricao, int numero, int idPlano)
        {
            this.Descricao = descricao;
            this.Numero = numero;
            this.IdPlano = idPlano;
        }
    }
}
