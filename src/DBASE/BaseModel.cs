namespace Faturacao.DBASE.Models
{
    /// <summary>
    /// Base dos modelos das tabelas; cada modelo declara as suas colunas, as de auditoria incluídas
    /// </summary>
    public class BaseModel
    {
    }
}
