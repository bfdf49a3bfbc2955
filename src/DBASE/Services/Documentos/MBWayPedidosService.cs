using Faturacao.DBASE.Models.Documentos;
using ServiceStack.OrmLite;
using System.Collections.Generic;
using System.Linq;

namespace Faturacao.DBASE.Services.Documentos
{
    /// <summary>
    /// Pedidos de pagamento MB WAY feitos aos documentos
    /// </summary>
    public class MBWayPedidosService : BaseService
    {
        public void SavePedido(MBWayPedidos pedido, string utilizador)
        {
            Save(pedido, utilizador);
        }

        /// <summary>
        /// Os pedidos guardados, pelo id que o gateway lhes deu
        /// </summary>
        public Dictionary<string, MBWayPedidos> GetPedidos(List<string> idsPedidos)
        {
            using (var dbConn = DBFactory.Open())
            {
                return dbConn.Where<MBWayPedidos>(x => idsPedidos.Contains(x.IdPedido)).ToDictionary(x => x.IdPedido);
            }
        }
    }
}
