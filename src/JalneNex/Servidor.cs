/*
 * Sends JSON calls to Supabase RPC endpoints and turns every outcome into a Respuesta rather than
 * an exception. Vinculacion uses Rpc to trade a one-use code for a token, and Aviso converts
 * notice records to and from the dictionaries that JavaScriptSerializer produces. Respuesta
 * separates three cases: no reply at all (Conectado false, Estado 0), an HTTP error reply
 * (Conectado true, Ok false, Mensaje from the body), and a 2xx reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace JalneNex {
    /// <summary>Llamadas RPC a la base de Sistema Obralin (Supabase).</summary>
    static class Servidor {
        public static string BaseUrl = ConfigServidor.Url;
        public static string Clave = ConfigServidor.Clave;

        /// <summary>
        /// Objeto starts as an empty dictionary and is replaced only by a parsed JSON object, so
        /// callers can use TryGetValue on it without a null check.
        /// </summary>
        public sealed class Respuesta {
            public bool Conectado, Ok;
            public int Estado;
            public string Mensaje;
            public Dictionary<string, object> Objeto = new Dictionary<string, object>();
        }

        public static Respuesta Rpc(string funcion, Dictionary<string, object> p) {
            Respuesta r = new Respuesta();
            JavaScriptSerializer j = new JavaScriptSerializer();
            try {
                HttpWebRequest q = (HttpWebRequest)WebRequest.Create(BaseUrl.TrimEnd('/') + "/rest/v1/rpc/" + funcion);
                q.Method = "POST";
                q.ContentType = "application/json";
                q.Timeout = 15000;
                q.Headers["apikey"] = Clave;
                q.Headers["Authorization"] = "Bearer " + Clave;
                byte[] cuerpo = Encoding.UTF8.GetBytes(j.Serialize(p));
                using (Stream s = q.GetRequestStream()) s.Write(cuerpo, 0, cuerpo.Length);
                HttpWebResponse h;
                // GetResponse also throws WebException for 4xx and 5xx statuses, so the response
                // inside the exception is kept to read the error body. With no response at all
                // (refused, timed out, unknown host), it rethrows to the outer catch.
                try { h = (HttpWebResponse)q.GetResponse(); } catch (WebException e) {
                    h = e.Response as HttpWebResponse;
                    if (h == null) throw;
                }
                using (h) {
                    r.Conectado = true;
                    r.Estado = (int)h.StatusCode;
                    r.Ok = r.Estado >= 200 && r.Estado < 300;
                    string texto = new StreamReader(h.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                    try { r.Objeto = j.DeserializeObject(texto) as Dictionary<string, object> ?? r.Objeto; } catch (Exception) { }
                    object m;
                    // Example: a 401 with {"message":"Invalid API key"} gives that text, while a
                    // body with no message key puts the raw body text in Mensaje.
                    if (!r.Ok) r.Mensaje = r.Objeto.TryGetValue("message", out m) ? Convert.ToString(m) : texto;
                }
            } catch (Exception e) {
                // Every exception lands here; when it happens before a reply arrives, Conectado
                // stays false and Estado stays 0.
                r.Mensaje = e.Message;
            }
            return r;
        }
    }

    static class Vinculacion {
        /// <summary>
        /// Returns the saved Ajustes on success and null otherwise, with error set. Success needs a
        /// 2xx reply whose object has ok equal to boolean true and has a token key, so ok sent as
        /// the string "true" fails.
        /// </summary>
        public static Ajustes Vincular(string codigo, string equipo, out string error) {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["p_codigo"] = codigo;
            p["p_equipo"] = equipo;
            Servidor.Respuesta r = Servidor.Rpc("avisos_agente_vincular", p);
            object ok, token, usuario, err;
            error = null;
            if (!r.Conectado) error = "No hay conexión con Sistema Obralin: " + r.Mensaje;
            else if (!r.Ok) error = r.Mensaje;
            else if (!r.Objeto.TryGetValue("ok", out ok) || !true.Equals(ok) || !r.Objeto.TryGetValue("token", out token))
                error = r.Objeto.TryGetValue("error", out err) ? Convert.ToString(err) : "El código no sirvió.";
            else {
                Ajustes a = new Ajustes();
                a.Token = Convert.ToString(token);
                a.Usuario = r.Objeto.TryGetValue("usuario", out usuario) ? Convert.ToString(usuario) : "";
                a.Guardar();
                return a;
            }
            return null;
        }
    }

    sealed class Aviso {
        public string Id, Mensaje, De;
        public bool Urgente, YaVisto;
        public DateTime Creado;

        /// <summary>
        /// Missing keys read as null, so Texto gives "". The flags are true only for a boolean
        /// true, so the text "true" or a missing key gives false.
        /// </summary>
        public static Aviso DesdeDiccionario(Dictionary<string, object> d) {
            Aviso a = new Aviso();
            a.Id = Texto(d, "id");
            a.De = Texto(d, "de");
            a.Mensaje = Texto(d, "mensaje");
            a.Urgente = true.Equals(Valor(d, "urgente"));
            a.YaVisto = true.Equals(Valor(d, "ya_visto"));
            DateTime c;
            // A time without an offset is taken as UTC, and one with an offset is converted:
            // "T11:30:00+02:00" becomes 09:30 UTC, then local time. Missing or unreadable text
            // gives the current time.
            a.Creado = DateTime.TryParse(Texto(d, "creado"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out c) ? c.ToLocalTime() : DateTime.Now;
            return a;
        }

        public Dictionary<string, object> ADiccionario() {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["id"] = Id;
            d["de"] = De;
            d["mensaje"] = Mensaje;
            d["urgente"] = Urgente;
            // Written as UTC with a literal Z, so DesdeDiccionario gets back the same local time,
            // less any fraction of a second.
            d["creado"] = Creado.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            d["ya_visto"] = YaVisto;
            return d;
        }

        public double MinutosDeEdad() { return (DateTime.Now - Creado).TotalMinutes; }

        private static object Valor(Dictionary<string, object> d, string k) {
            object v;
            return d.TryGetValue(k, out v) ? v : null;
        }

        private static string Texto(Dictionary<string, object> d, string k) {
            return Convert.ToString(Valor(d, k), CultureInfo.InvariantCulture);
        }
    }
}
