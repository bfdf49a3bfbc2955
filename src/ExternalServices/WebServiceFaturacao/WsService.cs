/*
 * Sends Basic-authenticated JSON requests to a web service through RestSharp and turns each reply
 * into a list, an object or an APIResponse. An instance is built with access data and a relative
 * resource path. Each request method first checks the access data with Utils.TemDadosAcesso, then
 * builds a new RestClient, runs one synchronous request and maps the HTTP status and the
 * deserialized body to a result. GetTabela, GET_Dados, GET_Geral, POST_Dados and POST_DadosV1
 * expect a ServerRequest envelope carrying Dados, Message, Success and Details. The V2 and V3
 * methods deserialize the body straight into T.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Faturacao.Helpers;
using Faturacao.ExternalServices.Domain;
using RestSharp;
using RestSharp.Authenticators;
using Newtonsoft.Json;

namespace Faturacao.ExternalServices.WebServiceFaturacao
{
    public class WsService
    {


        /// <summary>
        /// Access data shared by all requests: WsUrl is the base address, and Nif and Secret are
        /// the Basic auth user and password. The parameterless constructor leaves this unset.
        /// </summary>
        AcessoServico DadosAcesso;

        /// <summary>
        /// Relative path added to the base address in every request, so one instance targets one
        /// endpoint whatever method is called.
        /// </summary>
        String APIURL;



        public WsService() { }

        public WsService(AcessoServico DadosAcesso, String _apiURL)
        {
            this.DadosAcesso = DadosAcesso;
            APIURL = _apiURL;
        }

     

        /// <summary>
        /// Same as the overload below, but the status message is dropped and only the list or null
        /// comes back.
        /// </summary>
        public List<T> GetTabela<T>(bool checkEnderecoFaturar)
        {
            string MSG = "";

            return GetTabela<T>(out MSG, checkEnderecoFaturar);
        }



        /// <summary>
        /// Returns the list, or null on any failure, and sets MSG on every path. When
        /// checkEnderecoFaturar is true, both the base URL and the authenticator come from Utils
        /// helpers instead of WsUrl, Nif and Secret.
        /// </summary>
        public List<T> GetTabela<T>(out string MSG,bool checkEnderecoFaturar)
        {
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                MSG = "Sem dados de acesso";
                return null;
            }

            var webServicesNormal = new RestClient(DadosAcesso.WsUrl);
            if (checkEnderecoFaturar)
            {
                webServicesNormal = new RestClient(Utils.CheckURLParaFaturar(DadosAcesso));
            }

            var req = new RestRequest(this.APIURL, Method.GET);
            req.RequestFormat = DataFormat.Json;

            // The authenticator is assigned only after the client is chosen, so it is attached to
            // the client that actually runs the request, not to a discarded one.
            webServicesNormal.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);
            if (checkEnderecoFaturar)
            {
                webServicesNormal.Authenticator = Utils.CheckBasicAuth(DadosAcesso);
            }
          

            // Runs synchronously and deserializes into ServerRequest<List<T>>. Any status other
            // than 200 counts as failure, including other 2xx codes and transport errors.
            var response = webServicesNormal.Execute<ServerRequest<List<T>>>(req);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                MSG = response.StatusDescription;
                return null;
            }
            if (response.Data == null)
            {
                MSG = "Erro ao Processar Pedido";

                return null;
            }

            // Success depends only on Dados being present; the envelope's Success flag is not
            // read. An empty but non-null list is still returned as a result.
            if (response.Data.Dados != null)
            {
                MSG = response.Data.Message;

                return response.Data.Dados;
            }
            else
            {
                MSG = "Erro ao Processar Pedido";

                return null;
            }


        }




        /// <summary>
        /// Returns null only when access data is missing. Every other failure gives an empty list,
        /// so callers must read Msg to tell a failure from an empty result. Msg is cleared at the
        /// start, so a value passed in never comes back.
        /// </summary>
        public List<T> GET_Dados<T>(ref string Msg)
        {

            Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var webServicesNormal = new RestClient(DadosAcesso.WsUrl);

            var req = new RestRequest(this.APIURL, Method.GET);


            webServicesNormal.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = webServicesNormal.Execute<ServerRequest<List<T>>>(req);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<T>();
            }
            if (response.Data == null)
            {
                Msg = "Erro ao processar pedido";

                return new List<T>();
            }

            // The server message is copied before the Dados check, so an empty list may still
            // carry a server message.
            Msg = response.Data.Message;

            if (response.Data.Dados == null)
                return new List<T>();

            return response.Data.Dados;


        }


        /// <summary>
        /// Fetches a single object in a ServerRequest&lt;T&gt; envelope. The APIResponse arguments
        /// are data, success, message, details and status. When access data is missing, nothing is
        /// sent and BadRequest is reported locally.
        /// </summary>
        public APIResponse<T> GET_Geral<T>()
        {


            string Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return new APIResponse<T>(default(T), false, Msg, Msg, HttpStatusCode.BadRequest);
            }

            var webServicesNormal = new RestClient(DadosAcesso.WsUrl);

            var req = new RestRequest(this.APIURL, Method.GET);


            webServicesNormal.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = webServicesNormal.Execute<ServerRequest<T>>(req);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }
            if (response.Data == null)
            {
                Msg = "Erro ao processar pedido";

                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }

            Msg = response.Data.Message;


            // The server's Success flag and Details are passed through unchanged, so Dados may be
            // null while Success is true.
            return new APIResponse<T>(response.Data.Dados, response.Data.Success, response.Data.Message, response.Data.Details, response.StatusCode);



        }


        /// <summary>
        /// Posts Dados and expects the same type back in the envelope. On every failure path the
        /// caller's own Dados is echoed in the response instead of default(T). Missing access data
        /// is reported as Unauthorized, not as BadRequest as in the GET methods.
        /// </summary>
        public APIResponse<T> POST_Dados<T>(T Dados)
        {


            string Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return new APIResponse<T>(Dados, false, Msg, Msg, HttpStatusCode.Unauthorized);
            }

            // Serialized with Newtonsoft.Json, so that library's attributes and settings shape the
            // body, not RestSharp's serializer.
            String jsonResponse = JsonConvert.SerializeObject(Dados);

            var webServicesNormal = new RestClient(DadosAcesso.WsUrl);

            var req = new RestRequest(this.APIURL, Method.POST);
            req.RequestFormat = DataFormat.Json;
            // A parameter named with a content type and of kind RequestBody sends the JSON string
            // as the raw body with that content type.
            req.AddParameter("application/json", jsonResponse, ParameterType.RequestBody);


            webServicesNormal.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = webServicesNormal.Execute<ServerRequest<T>>(req);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new APIResponse<T>(Dados, false, Msg, Msg, response.StatusCode);
            }
            if (response.Data == null)
            {
                Msg = "Erro ao processar pedido";

                return new APIResponse<T>(Dados, false, Msg, Msg, response.StatusCode);
            }

            Msg = response.Data.Message;

            // Here success means the server returned Dados; the envelope's Success flag is
            // ignored, and Msg fills both message and details.
            if (response.Data.Dados == null)
                return new APIResponse<T>(response.Data.Dados, false, Msg, Msg, response.StatusCode);

            return new APIResponse<T>(response.Data.Dados, true, Msg, Msg, response.StatusCode);


        }


        /// <summary>
        /// Posts any object and reads a T from the envelope. The authenticator always comes from
        /// Utils.CheckBasicAuth, whatever checkUrlFaturar is, while the base URL switches only when
        /// checkUrlFaturar is true. Extra headers are optional.
        /// </summary>
        public APIResponse<T> POST_DadosV1<T>(object DadosObjecto, bool checkUrlFaturar, Dictionary<string, string> headersValues = null)
        {


            string Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return new APIResponse<T>(default(T), false, Msg, Msg, HttpStatusCode.Unauthorized);
            }

            String jsonResponse = JsonConvert.SerializeObject(DadosObjecto);

            var webServicesNormal = new RestClient(DadosAcesso.WsUrl);
            if (checkUrlFaturar)
            {
                webServicesNormal = new RestClient(Utils.CheckURLParaFaturar(DadosAcesso));
            }

            var req = new RestRequest(this.APIURL, Method.POST);



            req.RequestFormat = DataFormat.Json;
            req.AddParameter("application/json", jsonResponse, ParameterType.RequestBody);


            webServicesNormal.Authenticator = Utils.CheckBasicAuth(DadosAcesso);

            IRestResponse<ServerRequest<T>> response;

            if (headersValues != null)
            {
                // Each dictionary entry becomes one request header. Keys in a Dictionary are
                // unique, so no header name is added twice from here.
                foreach (string obj in headersValues.Keys)
                    req.AddHeader(obj, headersValues[obj]);
                response = webServicesNormal.Execute<ServerRequest<T>>(req);
            }
            else
                response = webServicesNormal.Execute<ServerRequest<T>>(req);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }
            if (response.Data == null)
            {
                Msg = "Erro ao processar pedido";

                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }

            Msg = response.Data.Message;

            if (response.Data.Dados == null)
                return new APIResponse<T>(response.Data.Dados, false, Msg, Msg, response.StatusCode);

            // Reports success only when Dados is present and the server's Success flag is also
            // true; for example, Dados set with Success false still gives false.
            return new APIResponse<T>(response.Data.Dados, response.Data.Success, Msg, Msg, response.StatusCode);


        }


        /// <summary>
        /// Reads the body directly into T with no envelope, so there is no server message, and on
        /// success both message and details are empty strings.
        /// </summary>
        public  APIResponse<T> GET_GeralV2<T>() where T: new()
        {


            string Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return new APIResponse<T>(default(T), false, Msg, Msg, HttpStatusCode.BadRequest);
            }

            var webServicesNormal = new RestClient(DadosAcesso.WsUrl);

            var req = new RestRequest(this.APIURL, Method.GET);



            webServicesNormal.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);
            var response = webServicesNormal.Execute<T>(req);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }
            if (response.Data == null)
            {
                Msg = "Erro ao processar pedido";

                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }

      

            return new APIResponse<T>(response.Data, true, "", "", response.StatusCode);
        }


       

        /// <summary>
        /// Posts any object and deserializes the reply body directly into T. Missing access data is
        /// reported as Unauthorized.
        /// </summary>
        public  APIResponse<T> POST_DadosV2<T>(object DadosObjecto) where T : new()
        {


            string Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return new APIResponse<T>(default(T), false, Msg, Msg, HttpStatusCode.Unauthorized);
            }

            String jsonResponse = JsonConvert.SerializeObject(DadosObjecto);

           
            var webServicesNormal = new RestClient(DadosAcesso.WsUrl);
           

            var req = new RestRequest(this.APIURL, Method.POST);



            req.RequestFormat = DataFormat.Json;
            req.AddParameter("application/json", jsonResponse, ParameterType.RequestBody);


            webServicesNormal.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);


            var response = webServicesNormal.Execute<T>(req);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }
            if (response.Data == null)
            {
                Msg = "Erro ao processar pedido";

                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }

            // Msg is cleared so a successful response carries empty message and details, the same
            // as the other V2 methods.
            Msg = "";
            if (response.Data == null)
                return new APIResponse<T>(response.Data, false, Msg, Msg, response.StatusCode);

            return new APIResponse<T>(response.Data, true, Msg, Msg, response.StatusCode);


        }


        /// <summary>
        /// Sends DELETE to the resource path and expects a body that deserializes into T. Only 200
        /// counts as success, so a 204 reply is reported as a failure with default data.
        /// </summary>
        public  APIResponse<T> Delete_GeralV2<T>() where T: new()
        {


            string Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return new APIResponse<T>(default(T), false, Msg, Msg, HttpStatusCode.BadRequest);
            }

            var webServicesNormal = new RestClient(DadosAcesso.WsUrl);

            var req = new RestRequest(this.APIURL, Method.DELETE);




            webServicesNormal.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            var response = webServicesNormal.Execute<T>(req);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }
            if (response.Data == null)
            {
                Msg = "Erro ao processar pedido";

                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }
            

            return new APIResponse<T>(response.Data, true, "", "", response.StatusCode);



        }


        /// <summary>
        /// Works like GET_GeralV2, but adds each optional header entry to the request before it is
        /// sent. A null dictionary sends no extra headers.
        /// </summary>
        public  APIResponse<T> GET_GeralV3<T>(Dictionary<string,string> headersValues=null) where T: new()
        {


            string Msg = "";
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return new APIResponse<T>(default(T), false, Msg, Msg, HttpStatusCode.BadRequest);
            }

            var webServicesNormal = new RestClient(DadosAcesso.WsUrl);

            var req = new RestRequest(this.APIURL, Method.GET);
            webServicesNormal.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);

            IRestResponse<T> response;
            if (headersValues != null)
            {
                foreach (string obj in headersValues.Keys)
                    req.AddHeader(obj, headersValues[obj]);
            }

            response = webServicesNormal.Execute<T>(req);
            
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }
            if (response.Data == null)
            {
                Msg = "Erro ao processar pedido";

                return new APIResponse<T>(default(T), false, Msg, Msg, response.StatusCode);
            }



            return new APIResponse<T>(response.Data, true, "", "", response.StatusCode);
        }



    }
}
