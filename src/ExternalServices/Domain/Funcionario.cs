using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Utilizador do pessoal da escola
    /// </summary>
    public class Funcionario
    {
        public int PK_Funcionario { get; set; }
        public string Nome { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// As permissões de um funcionário, uma por funcionalidade
    /// </summary>
    public class FuncionarioPermissoes
    {
        public int FK_Funcionario { get; set; }
        public string Nome { get; set; }
        public List<PermissaoFuncionario> Permissoes { get; set; }
    }
}
