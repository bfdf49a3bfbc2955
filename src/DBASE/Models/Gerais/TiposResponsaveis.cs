namespace Faturacao.DBASE.Models.Gerais.enums
{
    /// <summary>
    /// Quem paga uma linha da agenda: o próprio aluno (0) ou um responsável
    /// </summary>
    public enum TiposResponsaveis
    {
        Aluno = 0
    }
}
