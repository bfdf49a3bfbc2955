using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Resposta do gateway ao pedido do estado de pedidos MB WAY
    /// </summary>
    public class MBWayRespEstado
    {
        public List<Pedido> EstadoPedidos { get; set; }

        public class Pedido
        {
            public string IdPedido { get; set; }
            /// <summary>
            /// "PAGO" quando pago
            /// </summary>
            public string Estado { get; set; }
            public string MsgDescricao { get; set; }
        }

        /// <summary>
        /// O estado de um pedido com o recibo que o liquidou, ou a mensagem de porque não há recibo
        /// </summary>
        public class PedidoRecibo
        {
            public Pedido Estado { get; set; }
            public Documento Recibo { get; set; }
            public string Mensagem { get; set; }

            public PedidoRecibo(Pedido estado, Documento recibo, string mensagem)
            {
                Estado = estado;
                Recibo = recibo;
                Mensagem = mensagem;
            }
        }
    }
}
