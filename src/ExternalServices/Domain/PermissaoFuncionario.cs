
namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe que representa as permissões de um func 
    /// </summary>
    public class PermissaoFuncionario
    {
        /// <summary>
        /// Chave primária da tabela, só usado para os updates diretos na bd
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// chave estrangeira da tabela funcionario no SqlServer
        /// </summary>
        public int FK_Func { get; set; }

        /// <summary>
        /// Funcionalidade
        /// </summary>
        public TipoFuncionalidade Funcionalidade { get; set; }

        /// <summary>
        /// 1 se tiver atribuida, 0 se não
        /// </summary>
        public bool Permite { get; set; }

        /// <summary>
        /// Construtor base
        /// </summary>
        public PermissaoFuncionario()
        {
            // The defaults describe a denied AnularFA permission for employee 0. Permite false
            // means the function is not granted, whatever Funcionalidade holds.
            Id = 0;
            FK_Func = 0;
            this.Permite = false;
            Funcionalidade = TipoFuncionalidade.AnularFA;
        }

        /// <summary>
        /// Construtor com parametros
        /// </summary>
        public PermissaoFuncionario(int id, int fkFunc, TipoFuncionalidade tipo, bool permite)
        {
            // Values are copied unchecked. An id of 0 cannot address a stored row for a direct
            // update.
            this.Id = id;
            this.FK_Func = fkFunc;
            this.Permite = permite;
            this.Funcionalidade = tipo;
        }
    }
}
