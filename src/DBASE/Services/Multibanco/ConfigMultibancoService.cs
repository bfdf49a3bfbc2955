/*
 * Manages the stored Multibanco provider configurations and resolves which provider implementation
 * is active. Each row links a service name, a class name and a JSON model, and the lookups by type
 * deserialize that JSON into the requested type. A static dictionary holds one instance per known
 * provider. It is built on first use and cleared on every save, so the next lookup builds fresh
 * instances.
 */
using Faturacao.DBASE.Models.Multibanco;
using Faturacao.ExternalServices.Multibanco;
using ServiceStack.OrmLite;
using System.Collections.Generic;
using System.Data;
using System.Linq;



namespace Faturacao.DBASE.Services.Multibanco
{
    public class ConfigMultibancoService : BaseService
    {
        /// <summary>
        /// Shared by all instances of the service; null means the provider dictionary must be
        /// rebuilt on the next lookup.
        /// </summary>
        public static Dictionary<string, IReferenciasMultibanco> DefaultServices = null;

        public int SaveConfiguracao(ConfigMultibanco info, string utilizador)
        {
            info = Save<ConfigMultibanco>(info, utilizador);
            // Clearing the cache makes the next GetDictServicosDefault call build new provider
            // instances after a configuration change.
            DefaultServices = null;
            return info.ID;
        }

        public List<ConfigMultibanco> GetConfiguracoes()
        {
            var tempSaved = Get<ConfigMultibanco>();
            var tempDefs = GetDictServicosDefault();

            foreach (var tempDef in tempDefs)
            {
                // Rows are matched to providers by service name. A provider with no row gets one
                // with ID 0 and its default config structure, and the row is appended so the
                // caller sees it at once.
                if (!tempSaved.Exists(x => x.Servicename == tempDef.Key))
                {
                    var toSave           = new ConfigMultibanco(0, tempDef.Value.GetObjectConfigStruct(), tempDef.Key);
                    // Saving clears the static cache, but the loop enumerates its own reference to
                    // the dictionary, so the iteration is unaffected.
                    toSave.ID            = SaveConfiguracao(toSave, "Automático");
                    tempSaved.Add(toSave);
                }
            }

            return tempSaved;
        }

        public ConfigMultibanco GetConfiguracaoAtiva()
        {
            using (IDbConnection Db = DBFactory.Open())
            {
                // Returns null when no row is active; if several rows are active, the first one
                // the query returns wins.
                return
                    Db.Where<ConfigMultibanco>(x => x.Ativo).FirstOrDefault();
            }
        }

        public ConfigMultibanco GetConfiguracaoAtiva(string classname)
        {
            using (IDbConnection Db = DBFactory.Open())
            {
                return
                    Db.Where<ConfigMultibanco>(x => x.Ativo && x.Classname == classname).FirstOrDefault();
            }
        }

        public T GetConfiguracaoAtiva<T>()
        {
            using (IDbConnection Db = DBFactory.Open())
            {
                // This is the simple type name without the namespace, so type Foo matches only
                // rows whose Classname is exactly Foo.
                string             classname = typeof(T).Name;
                ConfigMultibanco temp     = Db.Where<ConfigMultibanco>(x => x.Ativo && x.Classname == classname).FirstOrDefault();
                if (temp == null)
                    return default;
                return ServiceStack.Text.JsonSerializer.DeserializeFromString<T>(temp.JsonModel);
            }
        }

        public T GetConfiguracao<T>()
        {
            using (IDbConnection Db = DBFactory.Open())
            {
                string             classname = typeof(T).Name;
                // Unlike GetConfiguracaoAtiva<T>, this ignores the active flag.
                ConfigMultibanco temp     = Db.Where<ConfigMultibanco>(x => x.Classname == classname).FirstOrDefault();
                if (temp == null)
                    return default;
                return ServiceStack.Text.JsonSerializer.DeserializeFromString<T>(temp.JsonModel);
            }
        }

        public ConfigMultibanco GetConfiguracao(string classname)
        {
            using (IDbConnection Db = DBFactory.Open())
            {
                return Db.Where<ConfigMultibanco>(x => x.Classname == classname).FirstOrDefault();
            }
        }

        /// <summary>
        /// Obtém o serviço atualmente ativo, estenderá este método em funcção da evolução do nº de serviços possíveis
        /// </summary>
        public IReferenciasMultibanco GetService()
        {
            ConfigMultibanco temp = GetConfiguracaoAtiva();
            if (temp == null)
                return null;

            Dictionary<string, IReferenciasMultibanco> dictDefServices = GetDictServicosDefault();
            // Returns null when no configuration is active or when its service name matches none
            // of the known providers.
            if (!dictDefServices.ContainsKey(temp.Servicename))
                return null;
            return dictDefServices[temp.Servicename];
        }

        /// <summary>
        /// Obtém um dictionary com as implementações na dll Faturacao.ExternalServices.Multibanco para efeitos de ENUM de configurações de códigos de multibanco
        /// </summary>
        private Dictionary<string, IReferenciasMultibanco> GetDictServicosDefault()
        {
            // The static field is read once into a local, so the null check and the return use the
            // same reference even if a save clears the cache in between.
            var servicos = DefaultServices;
            if (servicos != null)
                return servicos;

            var dictDefServices   = new Dictionary<string, IReferenciasMultibanco>();

            IFThenpayAPIservice tempService = new IFThenpayAPIservice();
            // Each key is the provider's own service name; a repeated name would overwrite the
            // earlier entry.
            dictDefServices[tempService.GetServiceName()] = tempService;

            EupagoService tempServiceEupago = new EupagoService();
            dictDefServices[tempServiceEupago.GetServiceName()] = tempServiceEupago;

            IZIPayAPIService tempServiceZIPay = new IZIPayAPIService();
            dictDefServices[tempServiceZIPay.GetServiceName()] = tempServiceZIPay;


            DefaultServices = dictDefServices;
            return dictDefServices;
        }
    }
}
