// Stand-in for the billing web service (AcessoServico.WsUrl), and the SAGE paths on the same address.
// It holds clients, products, families, VAT codes, document types and payment modes, and the documents
// (what the data file's "faturacao" section or a test gives it, and what the program creates), and answers
// from them: numbering, pending amounts, receipts that settle documents, statements and printing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servidores
{
    /// <summary>
    /// Every route goes through Rota, which reads the body, checks the Authorization header (a
    /// Basic Nif:Secret pair or a Bearer token from the login route), and runs the handler under a
    /// lock on the single shared Estado, so handlers never run at the same time. Emite gives each
    /// new document or receipt a fresh IDdoc and the next number in its type and series. Pending
    /// amounts are always recomputed from the receipts' Liquidacoes, never stored.
    /// </summary>
    public static class ServicoFaturacao
    {
        /// <summary>What this server holds.</summary>
        public class Estado
        {
            /// <summary>Nif and Secret of each school that may call (HTTP Basic); the SAGE login uses them too.</summary>
            public List<JObject> Contas, Clientes, Artigos, Familias, SubFamilias, CodigosIVA, ModosPagamento;
            /// <summary>Documento and Natureza ("D" or "C") of each document type.</summary>
            public List<JObject> Tipos;
            /// <summary>
            /// In the program's Documento form, plus Anulado, ReferenciaMB and, for receipts, Liquidacoes
            /// (IdLinha, IdDoc, ValorRecebido).
            /// </summary>
            public List<JObject> Documentos;
            public HashSet<string> Tokens = new HashSet<string>();

            public Estado(JObject dados)
            {
                Contas = Lista(dados, "contas");
                Clientes = Lista(dados, "clientes");
                Artigos = Lista(dados, "artigos");
                Familias = Lista(dados, "familias");
                SubFamilias = Lista(dados, "subfamilias");
                CodigosIVA = Lista(dados, "codigosIva");
                ModosPagamento = Lista(dados, "modosPagamento");
                Tipos = Lista(dados, "tipos");
                Documentos = Lista(dados, "documentos");
            }

            static List<JObject> Lista(JObject dados, string nome)
            {
                return dados?[nome] is JArray a ? a.Cast<JObject>().ToList() : new List<JObject>();
            }

            public JObject Documento(string id)
            {
                return Documentos.FirstOrDefault(d => S(d, "IDdoc") == id);
            }

            /// <summary>Receipts settle amounts: a receipt's lines are credits.</summary>
            public string Natureza(JObject d)
            {
                if (d["Liquidacoes"] != null) return "C";
                var t = Tipos.FirstOrDefault(x => S(x, "Documento") == S(d, "TipoDocumento"));
                return t != null ? S(t, "Natureza") : "D";
            }

            IEnumerable<(JObject recibo, JObject linha)> Liquidacoes()
            {
                return Documentos.Where(r => r["Liquidacoes"] != null && !B(r, "Anulado"))
                    .SelectMany(r => r["Liquidacoes"].Cast<JObject>().Select(l => (r, l)));
            }

            public IEnumerable<(JObject recibo, JObject linha)> Liquidacoes(JObject d)
            {
                return Liquidacoes().Where(x => S(x.linha, "IdDoc") == S(d, "IDdoc"));
            }

            /// <summary>What is still owed: the total of a debit document less what receipts settled.</summary>
            public double Pendente(JObject d)
            {
                if (B(d, "Anulado") || Natureza(d) != "D") return 0;
                return Math.Round(N(d, "TotalDocumento") - Liquidacoes(d).Sum(x => N(x.linha, "ValorRecebido")), 2);
            }

            public JObject Cliente(JObject d)
            {
                return (JObject)d["Cliente"] ?? new JObject();
            }

            public JObject ClientePorNif(string nif)
            {
                return Clientes.FirstOrDefault(c => S(c, "Nif") == nif);
            }

            /// <summary>SAGE's numeric CustomerID: the client's place in the list.</summary>
            public int IdCliente(JObject d)
            {
                return Clientes.FindIndex(c => S(c, "CodEntidade") == S(Cliente(d), "CodEntidade")) + 1;
            }

            public int ProximoNumero(string tipo, string serie)
            {
                return Documentos.Where(d => S(d, "TipoDocumento") == tipo && S(d, "Serie") == serie).Select(d => (int)N(d, "Numero")).DefaultIfEmpty(0).Max() + 1;
            }

            public JObject Emite(JObject doc)
            {
                doc["IDdoc"] = Guid.NewGuid().ToString("N");
                doc["Numero"] = ProximoNumero(S(doc, "TipoDocumento"), S(doc, "Serie"));
                if (Dt(doc, "DataDoc") == DateTime.MinValue) doc["DataDoc"] = DateTime.Today;
                if (Dt(doc, "DataVencimento") == DateTime.MinValue) doc["DataVencimento"] = doc["DataDoc"];
                doc["DataIntroducao"] = DateTime.Now;
                doc["Anulado"] = false;
                Documentos.Add(doc);
                return doc;
            }
        }

        static string S(JToken o, string k) { return (string)o?[k] ?? ""; }
        static double N(JToken o, string k) { return o?[k] == null || o[k].Type == JTokenType.Null ? 0 : (double)o[k]; }
        static bool B(JToken o, string k) { return o?[k] != null && o[k].Type == JTokenType.Boolean && (bool)o[k]; }
        static DateTime Dt(JToken o, string k) { return o?[k] == null || o[k].Type == JTokenType.Null ? DateTime.MinValue : (DateTime)o[k]; }

        static string Nome(JObject d) { return S(d, "TipoDocumento") + " " + S(d, "Serie") + "/" + (int)N(d, "Numero"); }

        static DateTime? Data(HttpContext ctx, string k, string formato = "yyyy-MM-dd")
        {
            string v = ctx.Request.Query[k];
            return string.IsNullOrEmpty(v) ? (DateTime?)null : DateTime.ParseExact(v, formato, null);
        }

        static bool Entre(DateTime d, DateTime? de, DateTime? ate)
        {
            return (!de.HasValue || d.Date >= de.Value.Date) && (!ate.HasValue || d.Date <= ate.Value.Date);
        }

        static object Ok(object dados) { return new { Success = true, Message = "", Details = "", Dados = dados }; }
        static object Erro(string msg) { return new { Success = false, Message = msg, Details = msg, Dados = (object)null }; }

        static bool Autorizado(HttpContext ctx, Estado e)
        {
            string h = ctx.Request.Headers.Authorization;
            if (h == null) return false;
            if (h.StartsWith("Bearer ")) return e.Tokens.Contains(h.Substring(7));
            if (!h.StartsWith("Basic ")) return false;
            var par = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6))).Split(':', 2);
            return par.Length == 2 && e.Contas.Any(c => S(c, "Nif") == par[0] && S(c, "Secret") == par[1]);
        }

        static void Rota(WebApplication app, string metodo, string rota, Func<Estado, HttpContext, JToken, object> f)
        {
            app.MapMethods(rota, new[] { metodo }, async (HttpContext ctx, Estado e) =>
            {
                string corpo = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                if (!rota.EndsWith("login") && !Autorizado(ctx, e))
                    return Results.StatusCode(401);
                object r;
                lock (e)
                    r = f(e, ctx, corpo == "" ? null : JToken.Parse(corpo));
                return Results.Text(JsonConvert.SerializeObject(r), "application/json");
            });
        }

        static IEnumerable<JObject> Linhas(JObject d)
        {
            return (d["LinhasDoc"] as JArray ?? new JArray()).Cast<JObject>().Where(l => !B(l, "LinhaComentario"));
        }

        static JObject LinhaPendentes(Estado e, JObject d, JObject l)
        {
            var r = (JObject)l.DeepClone();
            r["IdDoc"] = S(d, "IDdoc");
            r["TipoDoc"] = S(d, "TipoDocumento");
            r["Serie"] = S(d, "Serie");
            r["Entidade"] = S(e.Cliente(d), "CodEntidade");
            r["NIF"] = S(e.Cliente(d), "Nif");
            r["TotalLinha"] = N(l, "Valor");
            r["ValorTotal"] = N(d, "TotalDocumento");
            return r;
        }

        static object Historico(Estado e, JObject d)
        {
            var c = e.Cliente(d);
            return new
            {
                Iddoc = S(d, "IDdoc"), TipoDoc = S(d, "TipoDocumento"), Serie = S(d, "Serie"), NumDoc = (int)N(d, "Numero"),
                DataDoc = Dt(d, "DataDoc"), DataVenc = Dt(d, "DataVencimento"), DataIntroducao = Dt(d, "DataIntroducao"), DataUltimaActualizacao = Dt(d, "DataIntroducao"),
                Entidade = S(c, "CodEntidade"), NomeEnt = S(c, "Nome"), NIF = S(c, "Nif"), CAE = "", ModoPag = S(d, "ModoPag"), CondPag = "",
                ValorTotal = N(d, "TotalDocumento"), ValorPendente = e.Pendente(d), Anulado = B(d, "Anulado")
            };
        }

        static object Pendente(Estado e, JObject d)
        {
            var c = e.Cliente(d);
            var cli = e.Clientes.FirstOrDefault(x => S(x, "CodEntidade") == S(c, "CodEntidade")) ?? c;
            return new
            {
                IdDoc = S(d, "IDdoc"), Documento = Nome(d), TipoDoc = S(d, "TipoDocumento"), Serie = S(d, "Serie"), Numero = (int)N(d, "Numero"),
                DataDoc = Dt(d, "DataDoc"), DataVenc = Dt(d, "DataVencimento"),
                DataDocStr = Dt(d, "DataDoc").ToString("dd-MM-yyyy"), DataVencStr = Dt(d, "DataVencimento").ToString("dd-MM-yyyy"),
                Nif = S(c, "Nif"), NIFFaturacao = S(cli, "NIFFaturacao"), CodEntidade = S(c, "CodEntidade"), NomeCliente = S(c, "Nome"),
                NumProcesso = S(cli, "NumProcesso"), ModoPag = S(d, "ModoPag"), Total = N(d, "TotalDocumento"), Pendente = e.Pendente(d),
                // a fine already issued for it and still unpaid
                TemMultaPendente = e.Documentos.Any(m => e.Pendente(m) > 0 && Linhas(m).Any(l => S(l, "Descricao").EndsWith(" " + Nome(d)))),
                LinhasPendentes = Linhas(d).Select(l => LinhaPendentes(e, d, l)).ToList()
            };
        }

        static List<JObject> PorIds(Estado e, JToken ids)
        {
            var h = new HashSet<string>(ids?.Values<string>() ?? new string[0]);
            return e.Documentos.Where(d => h.Contains(S(d, "IDdoc"))).ToList();
        }

        static object Liquidacao(Estado e, JObject r, JObject l)
        {
            var d = e.Documento(S(l, "IdDoc"));
            return new
            {
                IdLinha = S(l, "IdLinha"), IdRecibo = S(r, "IDdoc"), IdDoc = S(l, "IdDoc"), TipoDocOrig = S(d, "TipoDocumento"), SerieOrig = S(d, "Serie"),
                NumDocOrig = (int)N(d, "Numero"), ValorRecebido = N(l, "ValorRecebido"), ValorPendente = d == null ? 0 : e.Pendente(d)
            };
        }

        /// <summary>A one-page PDF with the given text lines.</summary>
        static byte[] Pdf(IEnumerable<string> linhas)
        {
            var texto = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL");
            foreach (var l in linhas)
                texto.Append(" (" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
            texto.Append(" ET");
            var objs = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + Encoding.Latin1.GetByteCount(texto.ToString()) + " >>\nstream\n" + texto + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var pos = new List<int>();
            for (int i = 0; i < objs.Length; i++)
            {
                pos.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
                pdf.Append((i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n");
            }
            int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 " + (objs.Length + 1) + "\n0000000000 65535 f \n");
            foreach (var p in pos) pdf.Append(p.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objs.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }

        public static void Mapeia(WebApplication app)
        {
            const string V2 = "api/Primavera/Documentosv2/", V3 = "api/Primavera/Documentosv3/";

            Rota(app, "GET", V2 + "CodigosIVA", (e, ctx, b) => Ok(e.CodigosIVA));
            Rota(app, "GET", V2 + "NaturezaDocs", (e, ctx, b) => Ok(e.Tipos));
            Rota(app, "GET", V2 + "ModosPagamento", (e, ctx, b) =>
                Ok(e.ModosPagamento.Where(m => ctx.Request.Query["ativos"] != "True" || m["Ativo"] == null || B(m, "Ativo"))));

            Rota(app, "POST", V2 + "CriaDocumento", (e, ctx, b) =>
            {
                var doc = (JObject)b;
                if (!string.IsNullOrEmpty(S(doc, "DocGuid")) && e.Documentos.Any(d => S(d, "DocGuid") == S(doc, "DocGuid")))
                    return Ok(e.Documentos.First(d => S(d, "DocGuid") == S(doc, "DocGuid")));
                if (S(doc, "TipoDocumento") == "")
                    return Erro("Tipo de documento em falta");
                var c = e.Cliente(doc);
                var cli = S(c, "CodEntidade") != "" ? e.Clientes.FirstOrDefault(x => S(x, "CodEntidade") == S(c, "CodEntidade")) : e.ClientePorNif(S(c, "Nif"));
                if (cli == null)
                    return Erro("O cliente " + S(c, "Nif") + " não existe");
                var semArtigo = Linhas(doc).FirstOrDefault(l => !e.Artigos.Any(a => S(a, "Referencia") == S(l, "Referencia")));
                if (semArtigo != null)
                    return Erro("O artigo " + S(semArtigo, "Referencia") + " não existe");
                doc["Cliente"] = cli.DeepClone();
                doc["TotalDocumento"] = Math.Round(Linhas(doc).Sum(l => N(l, "Valor")), 2);
                return Ok(e.Emite(doc));
            });

            Rota(app, "POST", V2 + "CriaRecibo", (e, ctx, b) =>
            {
                var liq = new JArray();
                JObject cliente = null;
                foreach (JObject p in b["Documentos"])
                {
                    var d = e.Documento(S(p, "IDdoc"));
                    if (d == null || e.Pendente(d) <= 0)
                        return Erro("O documento " + S(p, "IDdoc") + " não tem valor por pagar");
                    double valor = N(p, "ValorPagar") > 0 ? N(p, "ValorPagar") : e.Pendente(d);
                    if (valor > e.Pendente(d))
                        return Erro("O valor a pagar do documento " + Nome(d) + " é superior ao pendente");
                    if (cliente != null && S(cliente, "CodEntidade") != S(e.Cliente(d), "CodEntidade"))
                        return Erro("Os documentos são de clientes diferentes");
                    cliente = e.Cliente(d);
                    liq.Add(new JObject { ["IdLinha"] = Guid.NewGuid().ToString("N"), ["IdDoc"] = S(d, "IDdoc"), ["ValorRecebido"] = valor });
                }
                if (cliente == null)
                    return Erro("Sem documentos a liquidar");
                return Ok(e.Emite(new JObject
                {
                    ["TipoDocumento"] = b["TipoDoc"], ["Serie"] = b["Serie"], ["DataDoc"] = b["DataDoc"], ["ModoPag"] = b["ModoPag"], ["Obs"] = b["Obs"],
                    ["Cliente"] = cliente.DeepClone(), ["Liquidacoes"] = liq, ["TotalDocumento"] = Math.Round(liq.Sum(l => N(l, "ValorRecebido")), 2)
                }));
            });

            Rota(app, "POST", V2 + "Historico", (e, ctx, b) =>
            {
                var ids = (b["LstIdsDoc"] as JArray)?.Values<string>().ToList();
                var tipos = (b["TiposDoc"] as JArray)?.Values<string>().ToList();
                var entidades = B(b, "IgnorarLstEntidades") ? null : (b["LstEntidades"] as JArray)?.Values<string>().ToList();
                return Ok(e.Documentos.Where(d => (ids == null || ids.Count == 0 || ids.Contains(S(d, "IDdoc")))
                        && (tipos == null || tipos.Count == 0 || tipos.Contains(S(d, "TipoDocumento")))
                        && (entidades == null || entidades.Contains(S(e.Cliente(d), "CodEntidade")) || entidades.Contains(S(e.Cliente(d), "Nif")))
                        && Entre(Dt(d, "DataDoc"), Dt(b, "DataInicio"), Dt(b, "DataFim")))
                    .Select(d => Historico(e, d)));
            });

            Rota(app, "POST", V2 + "ValorPendente", (e, ctx, b) =>
                Ok(PorIds(e, b).Select(d => new { IdDoc = S(d, "IDdoc"), TotalDocumento = N(d, "TotalDocumento"), Pendente = e.Pendente(d) })));

            Rota(app, "GET", V2 + "PendentesMultas", (e, ctx, b) =>
                Ok(e.Documentos.Where(d => e.Pendente(d) > 0 && Entre(Dt(d, "DataVencimento"), Data(ctx, "de"), Data(ctx, "ate"))).Select(d => Pendente(e, d))));

            Rota(app, "GET", "api/Primavera/Clientes/Pendentes", (e, ctx, b) =>
                Ok(e.Documentos.Where(d => e.Pendente(d) > 0 && Entre(Dt(d, "DataDoc"), Data(ctx, "de"), Data(ctx, "ate"))).Select(d => Pendente(e, d))));

            Rota(app, "GET", V2 + "ExtratoCC", (e, ctx, b) =>
            {
                string nif = ctx.Request.Query["nif"].ToString();
                return Ok(e.Documentos.Where(d => (nif == "" || S(e.Cliente(d), "Nif") == nif) && Entre(Dt(d, "DataDoc"), Data(ctx, "de"), Data(ctx, "ate"))
                        && (ctx.Request.Query["soPendentes"] != "True" || e.Pendente(d) != 0))
                    .Select(d => new
                    {
                        IdDoc = S(d, "IDdoc"), Documento = Nome(d), TipoDoc = S(d, "TipoDocumento"), Serie = S(d, "Serie"), Numero = (int)N(d, "Numero"),
                        DataDoc = Dt(d, "DataDoc"), DataVenc = Dt(d, "DataVencimento"),
                        DataLiq = ctx.Request.Query["semLiq"] == "True" ? DateTime.MinValue : e.Liquidacoes(d).Select(x => Dt(x.recibo, "DataDoc")).DefaultIfEmpty(DateTime.MinValue).Max(),
                        Nif = S(e.Cliente(d), "Nif"), NomeCliente = S(e.Cliente(d), "Nome"), CodEntidade = S(e.Cliente(d), "CodEntidade"), Filial = "",
                        // credit documents (receipts, credit notes) come with a negative total
                        ModoPag = S(d, "ModoPag"), IdUtilizador = "", Total = e.Natureza(d) == "C" ? -N(d, "TotalDocumento") : N(d, "TotalDocumento"), Pendente = e.Pendente(d), ValorDesconto = 0.0, Anulado = B(d, "Anulado")
                    }));
            });

            Rota(app, "GET", V2 + "ExtratoCCGeral/{nif}", (e, ctx, b) =>
            {
                string nif = (string)ctx.Request.RouteValues["nif"];
                var docs = e.Documentos.Where(d => S(e.Cliente(d), "Nif") == nif && !B(d, "Anulado")).OrderBy(d => Dt(d, "DataDoc")).ThenBy(d => Dt(d, "DataIntroducao")).ToList();
                if (docs.Count == 0)
                    return Ok(new object[0]);
                double saldo = 0;
                var detalhe = docs.Select(d =>
                {
                    double deb = e.Natureza(d) == "D" ? N(d, "TotalDocumento") : 0, cred = e.Natureza(d) == "C" ? N(d, "TotalDocumento") : 0;
                    saldo = Math.Round(saldo + deb - cred, 2);
                    return new JObject
                    {
                        ["IdDoc"] = S(d, "IDdoc"), ["Documento"] = Nome(d), ["TipoDoc"] = S(d, "TipoDocumento"), ["Serie"] = S(d, "Serie"), ["Numero"] = (int)N(d, "Numero"),
                        ["DataDoc"] = Dt(d, "DataDoc"), ["NifCliente"] = nif, ["NomeCliente"] = S(e.Cliente(d), "Nome"), ["CodEntidade"] = S(e.Cliente(d), "CodEntidade"),
                        ["Obs"] = S(d, "Obs"), ["Debito"] = deb, ["Credito"] = cred, ["Saldo"] = saldo, ["Pendente"] = e.Pendente(d)
                    };
                }).ToList();
                var cab = new JObject
                {
                    ["NifCliente"] = nif, ["NomeCliente"] = detalhe[0]["NomeCliente"], ["CodEntidade"] = detalhe[0]["CodEntidade"],
                    ["Debito"] = detalhe.Sum(x => (double)x["Debito"]), ["Credito"] = detalhe.Sum(x => (double)x["Credito"]), ["Saldo"] = saldo,
                    ["Pendente"] = detalhe.Sum(x => (double)x["Pendente"])
                };
                return Ok(new[] { new { LinhaCabecalho = cab, LinhasDetalhe = detalhe } });
            });

            Rota(app, "GET", V2 + "LinhasPendentes", (e, ctx, b) =>
            {
                string nif = ctx.Request.Query["nif"].ToString();
                return Ok(e.Documentos.Where(d => e.Pendente(d) > 0 && (nif == "" || S(e.Cliente(d), "Nif") == nif)).SelectMany(d => Linhas(d).Select(l => LinhaPendentes(e, d, l))));
            });
            Rota(app, "GET", V2 + "LinhasDocumentos", (e, ctx, b) =>
                Ok(e.Documentos.Where(d => !B(d, "Anulado") && Entre(Dt(d, "DataDoc"), Data(ctx, "de"), Data(ctx, "ate"))).SelectMany(d => Linhas(d).Select(l => LinhaPendentes(e, d, l)))));
            Rota(app, "POST", V2 + "LinhasDocumentos", (e, ctx, b) =>
                Ok(PorIds(e, b).SelectMany(d => Linhas(d).Select(l => LinhaPendentes(e, d, l)))));
            Rota(app, "GET", V2 + "LinhasRecibos", (e, ctx, b) =>
                Ok(e.Documentos.Where(r => r["Liquidacoes"] != null && !B(r, "Anulado") && Entre(Dt(r, "DataDoc"), Data(ctx, "de"), Data(ctx, "ate")))
                    .SelectMany(r => r["Liquidacoes"].Select(l => e.Documento(S(l, "IdDoc")))
                    .Select(d => new { id = S(r, "IDdoc"), TipoDocOrig = S(d, "TipoDocumento"), SerieOrig = S(d, "Serie"), NumDocOrig = (int)N(d, "Numero") }))));
            Rota(app, "GET", V2 + "LinhasLiquidacoes", (e, ctx, b) =>
                Ok(e.Documentos.Where(r => r["Liquidacoes"] != null && !B(r, "Anulado")).SelectMany(r => r["Liquidacoes"].Select(l => Liquidacao(e, r, (JObject)l)))));

            Rota(app, "GET", V2 + "Imprimir/{id}", (e, ctx, b) =>
            {
                var d = e.Documento((string)ctx.Request.RouteValues["id"]);
                if (d == null)
                    return Erro("Documento inexistente");
                var linhas = new List<string> { Nome(d) + (B(d, "Anulado") ? " (anulado)" : ""), "Data: " + Dt(d, "DataDoc").ToString("dd-MM-yyyy"),
                    "Cliente: " + S(e.Cliente(d), "Nome") + " NIF " + S(e.Cliente(d), "Nif"), "Via: " + ctx.Request.Query["via"] };
                linhas.AddRange(Linhas(d).Select(l => S(l, "Referencia") + " " + S(l, "Descricao") + " " + N(l, "Valor").ToString("0.00")));
                linhas.AddRange((d["Liquidacoes"] ?? new JArray()).Select(l => "Liquida " + Nome(e.Documento(S(l, "IdDoc"))) + " " + N(l, "ValorRecebido").ToString("0.00")));
                linhas.Add("Total: " + N(d, "TotalDocumento").ToString("0.00"));
                if (ctx.Request.Query["iban"].ToString() != "") linhas.Add("IBAN: " + ctx.Request.Query["iban"]);
                return Ok(Convert.ToBase64String(Pdf(linhas)));
            });

            Rota(app, "POST", V3 + "AnuladosOuTerminados", (e, ctx, b) =>
                Ok(PorIds(e, b).Where(d => B(d, "Anulado") || (e.Natureza(d) == "D" && e.Pendente(d) == 0))
                    .Select(d => new { IdCabecDoc = S(d, "IDdoc"), Anulado = B(d, "Anulado") })));
            Rota(app, "POST", V3 + "Liquidacoes", (e, ctx, b) =>
                Ok(PorIds(e, b).SelectMany(d => e.Liquidacoes(d).Select(x => x.recibo)).Distinct().Select(r => new
                {
                    Recibo = new
                    {
                        IdRecibo = S(r, "IDdoc"), NomeCli = S(e.Cliente(r), "Nome"), Entidade = S(e.Cliente(r), "CodEntidade"), NIF = S(e.Cliente(r), "Nif"),
                        DataDoc = Dt(r, "DataDoc"), TipoDoc = S(r, "TipoDocumento"), Serie = S(r, "Serie"), NumDoc = (int)N(r, "Numero"), Valor = N(r, "TotalDocumento"),
                        ModoPag = S(r, "ModoPag"), Obs = S(r, "Obs"), DataIntro = Dt(r, "DataIntroducao"), DataAtualizacao = Dt(r, "DataIntroducao"), Anulado = B(r, "Anulado")
                    },
                    LinhaRecibo = r["Liquidacoes"].Select(l => Liquidacao(e, r, (JObject)l)).ToList()
                })));
            Rota(app, "POST", V3 + "ReferenciaMBValida", (e, ctx, b) =>
                Ok(PorIds(e, b).Where(d => S(d, "ReferenciaMB") != "" && e.Pendente(d) > 0).Select(d => S(d, "IDdoc"))));

            Rota(app, "GET", "api/Primavera/Clientes/Nif/{nif}", (e, ctx, b) =>
            {
                var c = e.ClientePorNif((string)ctx.Request.RouteValues["nif"]);
                return c != null ? Ok(c) : Erro("Cliente inexistente");
            });
            Rota(app, "POST", "api/Primavera/Clientes/Guardar", (e, ctx, b) =>
            {
                var c = (JObject)b;
                if (S(c, "Nome") == "" || S(c, "Nif") == "")
                    return Erro("O cliente precisa de nome e NIF");
                if (S(c, "CodEntidade") == "") c["CodEntidade"] = c["Nif"];
                e.Clientes.RemoveAll(x => S(x, "CodEntidade") == S(c, "CodEntidade"));
                e.Clientes.Add(c);
                return Ok(c);
            });

            const string F = "api/Primavera/Familias";
            Rota(app, "GET", F, (e, ctx, b) => Ok(e.Familias));
            Rota(app, "POST", F, (e, ctx, b) =>
            {
                if (S(b, "Familia") == "" || S(b, "Descricao") == "")
                    return Erro("A família precisa de código e descrição");
                e.Familias.RemoveAll(x => S(x, "Familia") == S(b, "Familia"));
                e.Familias.Add((JObject)b);
                return Ok(b);
            });
            Rota(app, "POST", F + "/SubFamilias", (e, ctx, b) =>
            {
                if (!e.Familias.Any(x => S(x, "Familia") == S(b, "Familia")))
                    return Erro("A família " + S(b, "Familia") + " não existe");
                if (S(b, "SubFamilia") == "" || S(b, "Descricao") == "")
                    return Erro("A subfamília precisa de código e descrição");
                e.SubFamilias.RemoveAll(x => S(x, "Familia") == S(b, "Familia") && S(x, "SubFamilia") == S(b, "SubFamilia"));
                e.SubFamilias.Add((JObject)b);
                return Ok(b);
            });
            Rota(app, "DELETE", F + "/{familia}", (e, ctx, b) =>
            {
                string f = (string)ctx.Request.RouteValues["familia"];
                if (e.Artigos.Any(a => S(a, "Familia") == f))
                    return Erro("A família " + f + " tem artigos");
                if (e.Familias.RemoveAll(x => S(x, "Familia") == f) == 0)
                    return Erro("A família " + f + " não existe");
                e.SubFamilias.RemoveAll(x => S(x, "Familia") == f);
                return Ok(f);
            });
            Rota(app, "DELETE", F + "/{familia}/SubFamilias/{sub}", (e, ctx, b) =>
            {
                string f = (string)ctx.Request.RouteValues["familia"], s = (string)ctx.Request.RouteValues["sub"];
                return e.SubFamilias.RemoveAll(x => S(x, "Familia") == f && S(x, "SubFamilia") == s) > 0 ? Ok(s) : Erro("A subfamília " + s + " não existe");
            });

            Rota(app, "GET", "api/Primavera/Artigos", (e, ctx, b) => Ok(e.Artigos));
            Rota(app, "POST", "api/Primavera/Artigos", (e, ctx, b) =>
            {
                if (S(b, "Referencia") == "" || S(b, "Descricao") == "")
                    return Erro("O artigo precisa de referência e descrição");
                if (S(b, "Familia") != "" && !e.Familias.Any(x => S(x, "Familia") == S(b, "Familia")))
                    return Erro("O artigo " + S(b, "Referencia") + " tem a família " + S(b, "Familia") + ", que não existe");
                e.Artigos.RemoveAll(x => S(x, "Referencia") == S(b, "Referencia"));
                e.Artigos.Add((JObject)b);
                return Ok(b);
            });

            // SAGE: token login, then the customers' data from the same documents, without envelope
            Rota(app, "POST", "api/Auth/login", (e, ctx, b) =>
            {
                if (!e.Contas.Any(c => S(c, "Nif") == S(b, "Username") && S(c, "Secret") == S(b, "Password")))
                    return new { Token = "" };
                string token = Guid.NewGuid().ToString("N");
                e.Tokens.Add(token);
                return new { Token = token, ExpiresAtUtc = DateTime.UtcNow.AddHours(1), Username = S(b, "Username"), Role = "api" };
            });
            Rota(app, "GET", "api/Customer", (e, ctx, b) =>
                e.Clientes.Where(c => S(c, "Nif") == ctx.Request.Query["taxId"]).Select(c => new { CustomerID = e.Clientes.IndexOf(c) + 1, PartyName = S(c, "Nome"), PartyFederalTaxID = S(c, "Nif") }));
            Rota(app, "GET", "api/Customer/extract", (e, ctx, b) =>
            {
                var ids = ctx.Request.Query["id"].Select(int.Parse).ToList();
                return e.Documentos.Where(d => !B(d, "Anulado") && (ids.Contains(0) || ids.Contains(e.IdCliente(d)))
                        && Entre(Dt(d, "DataDoc"), Data(ctx, "startDate", "dd-MM-yyyy"), Data(ctx, "endDate", "dd-MM-yyyy")))
                    .Select(d => new
                    {
                        CustomerID = e.IdCliente(d), PartyName = S(e.Cliente(d), "Nome"), PartyFederalTaxID = S(e.Cliente(d), "Nif"),
                        TransDocument = S(d, "TipoDocumento"), TransSerial = S(d, "Serie"), TransDocNumber = (int)N(d, "Numero"), CreateDate = Dt(d, "DataDoc"),
                        DebitTotalAmount = e.Natureza(d) == "D" ? N(d, "TotalDocumento") : 0, CreditTotalAmount = e.Natureza(d) == "C" ? N(d, "TotalDocumento") : 0
                    });
            });
            Rota(app, "GET", "api/Customer/pending", (e, ctx, b) =>
            {
                var ids = ctx.Request.Query["id"].Select(int.Parse).ToList();
                return e.Documentos.Where(d => e.Pendente(d) > 0 && ids.Contains(e.IdCliente(d))).Select(d => new
                {
                    CustomerID = e.IdCliente(d), TransDocument = S(d, "TipoDocumento"), TransSerial = S(d, "Serie"), TransDocNumber = (int)N(d, "Numero"),
                    CreateDate = Dt(d, "DataDoc"), TransactionTotalAmount = N(d, "TotalDocumento"), TransactionPendingAmount = e.Pendente(d), CurrencyID = "EUR"
                });
            });
        }
    }
}
