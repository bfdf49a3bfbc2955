namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Resposta do gateway a um pedido de pagamento MB WAY ("000": pedido aceite)
    /// </summary>
    public class MBWayRespPedido
    {
        public string IdPedido { get; set; }
        public string Estado { get; set; }
        public string MsgDescricao { get; set; }
    }
}
