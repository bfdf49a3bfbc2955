using Faturacao.DBASE.Services.Multibanco;

namespace Faturacao.ExternalServices.Helpers
{
    /// <summary>
    /// Dados do pagamento por Multibanco das notas de pagamento
    /// </summary>
    public static class BRARATIXHelper
    {
        /// <summary>
        /// A entidade Multibanco do serviço de referências ativo; vazia quando nenhum está ativo
        /// </summary>
        public static string EntidadeMultibanco()
        {
            var servico = new ConfigMultibancoService().GetService();
            return servico == null ? "" : servico.GetEntidade();
        }
    }
}
