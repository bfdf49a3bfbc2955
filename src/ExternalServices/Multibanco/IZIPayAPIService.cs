/*
 * Registers a second key-only reference service under its own display name.
 */
namespace Faturacao.ExternalServices.Multibanco
{
    public class IZIPayAPIService : ReferenciasSemGateway<IZIPayConfig>
    {
        public IZIPayAPIService() : base("IZIPay") { }
    }

    public class IZIPayConfig : ConfigChaveAPI
    {
    }
}
