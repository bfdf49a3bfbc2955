/*
 * Holds the entity, sub-entity and API key that IFThenpayAPIserviceMZ loads as its configuration;
 * each value starts as an empty string, not null.
 */
namespace Faturacao.ExternalServices.Multibanco
{
    public class IFTHENPAYConfigMZ
    {
        public string Entidade { get; set; }
        public string Subentidade { get; set; }
        public string APIKey { get; set; }

        public IFTHENPAYConfigMZ()
        {
            Entidade = "";
            Subentidade = "";
            APIKey = "";
        }
    }
}
