namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Funcionalidades que se podem permitir a cada funcionário
    /// </summary>
    public enum TipoFuncionalidade
    {
        AnularFA
    }
}
