// Stand-in: no es el servidor de Sistema Obralin (un proyecto de Supabase), sino uno pequeño
// para probar JalneNex sin él. Hace de verdad las cinco funciones RPC que llama el agente
// sobre un archivo de estado que se vuelve a leer en cada pedido (una persona agrega códigos
// o avisos editándolo) y se escribe en cada cambio:
// {"codigos":{"ABC123":"ana"}, "agentes":{"TOKEN":{"usuario":"ana","equipo":"PC1"}},
//  "avisos":[{"id":"1","para":"ana","de":"ger","mensaje":"…","urgente":true,
//             "creado":"2026-12-11T09:30:00Z","recibido":false,"leido":false}]}
// Uso: mono ServidorAvisos.exe --puerto 8080 --clave CLAVE --estado estado.json
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ServidorAvisos {
    static class Programa {
        static string clave = "", estado = "estado.json";
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        static void Main(string[] args) {
            string puerto = "8080";
            for (int i = 0; i + 1 < args.Length; i += 2) {
                if (args[i] == "--puerto") puerto = args[i + 1];
                else if (args[i] == "--clave") clave = args[i + 1];
                else if (args[i] == "--estado") estado = args[i + 1];
            }
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            l.Start();
            Console.WriteLine("ServidorAvisos escuchando en http://127.0.0.1:" + puerto + "/ con " + Path.GetFullPath(estado));
            while (true) {
                HttpListenerContext c = l.GetContext();
                int codigo = 200;
                object respuesta;
                try {
                    respuesta = Atender(c.Request, ref codigo);
                } catch (Exception e) {
                    codigo = 500;
                    respuesta = Mensaje(e.Message);
                }
                byte[] b = Encoding.UTF8.GetBytes(json.Serialize(respuesta));
                c.Response.StatusCode = codigo;
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }

        static Dictionary<string, object> Mensaje(string m) {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["message"] = m;
            return d;
        }

        static Dictionary<string, object> Tabla(Dictionary<string, object> e, string k) {
            object v;
            if (!e.TryGetValue(k, out v) || !(v is Dictionary<string, object>)) e[k] = v = new Dictionary<string, object>();
            return (Dictionary<string, object>)v;
        }

        static object Atender(HttpListenerRequest q, ref int codigo) {
            // Only apikey is compared with the key here; the Authorization bearer token that the
            // agent also sends is ignored, whereas a Supabase project also checks that token.
            if (q.Headers["apikey"] != clave) { codigo = 401; return Mensaje("Invalid API key"); }
            const string raiz = "/rest/v1/rpc/";
            string funcion = q.Url.AbsolutePath.StartsWith(raiz) ? q.Url.AbsolutePath.Substring(raiz.Length) : "";
            Dictionary<string, object> p = json.DeserializeObject(new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd()) as Dictionary<string, object>;
            if (q.HttpMethod != "POST" || p == null) { codigo = 400; return Mensaje("Se espera un POST con un objeto JSON"); }

            Dictionary<string, object> e = File.Exists(estado)
                ? json.DeserializeObject(File.ReadAllText(estado, Encoding.UTF8)) as Dictionary<string, object> : null;
            if (e == null) e = new Dictionary<string, object>();
            Dictionary<string, object> codigos = Tabla(e, "codigos"), agentes = Tabla(e, "agentes");
            object avisos, valor;
            if (!e.TryGetValue("avisos", out avisos) || !(avisos is IEnumerable)) e["avisos"] = avisos = new object[0];
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;

            if (funcion == "avisos_agente_vincular") {
                string cod = Convert.ToString(p.TryGetValue("p_codigo", out valor) ? valor : null);
                if (!codigos.ContainsKey(cod)) { r["ok"] = false; r["error"] = "Código no válido"; return r; }
                Dictionary<string, object> agente = new Dictionary<string, object>();
                agente["usuario"] = codigos[cod];
                agente["equipo"] = p.TryGetValue("p_equipo", out valor) ? valor : "";
                string token = Guid.NewGuid().ToString("N");
                agentes[token] = agente;
                codigos.Remove(cod); // un código sirve una sola vez
                r["token"] = token;
                r["usuario"] = agente["usuario"];
                Guardar(e);
                return r;
            }
            if (funcion != "avisos_agente_pendientes" && funcion != "avisos_agente_recibido"
                && funcion != "avisos_agente_leido" && funcion != "avisos_agente_desvincular") {
                codigo = 404;
                return Mensaje("No existe la función " + funcion);
            }
            string tok = Convert.ToString(p.TryGetValue("p_token", out valor) ? valor : null);
            if (!agentes.TryGetValue(tok, out valor)) { r["ok"] = false; return r; }
            string usuario = Convert.ToString(((Dictionary<string, object>)valor)["usuario"]);
            if (funcion == "avisos_agente_desvincular") {
                agentes.Remove(tok);
                Guardar(e);
                return r;
            }
            List<string> ids = new List<string>();
            if (p.TryGetValue("p_ids", out valor) && valor is IEnumerable)
                foreach (object id in (IEnumerable)valor) ids.Add(Convert.ToString(id));
            List<object> pendientes = new List<object>();
            foreach (object o in (IEnumerable)avisos) {
                Dictionary<string, object> a = o as Dictionary<string, object>;
                if (a == null || Convert.ToString(a["para"]) != usuario) continue;
                string id = Convert.ToString(a["id"]);
                if (funcion == "avisos_agente_recibido" && ids.Contains(id)) a["recibido"] = true;
                if (funcion == "avisos_agente_leido" && ids.Contains(id)) a["recibido"] = a["leido"] = true;
                if (true.Equals(a["leido"])) continue;
                Dictionary<string, object> d = new Dictionary<string, object>();
                foreach (string k in new string[] { "id", "de", "mensaje", "urgente", "creado" }) d[k] = a[k];
                d["ya_visto"] = true.Equals(a["recibido"]);
                pendientes.Add(d);
            }
            if (funcion == "avisos_agente_pendientes") {
                r["proximo_en"] = 20;
                r["avisos"] = pendientes;
            } else Guardar(e);
            return r;
        }

        static void Guardar(Dictionary<string, object> e) {
            File.WriteAllText(estado, json.Serialize(e), new UTF8Encoding(false));
        }
    }
}
