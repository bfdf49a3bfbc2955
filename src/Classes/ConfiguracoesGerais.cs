using System.Collections.Generic;

namespace Faturacao.Classes
{
    /// <summary>
    /// Configurações gerais da faturação da escola
    /// </summary>
    public class ConfiguracoesGerais
    {
        public int Id { get; set; }
        /// <summary>
        /// Códigos (CodMov) dos modos de pagamento pela ordem em que se apresentam
        /// </summary>
        public List<string> OrdemModosPagamento { get; set; }

        public ConfiguracoesGerais()
        {
            OrdemModosPagamento = new List<string>();
        }
    }
}
