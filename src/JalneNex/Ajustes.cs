/*
 * Holds the program's shared configuration. Opciones turns command-line arguments into flags and
 * values. Ajustes loads and saves the linked user's token and name as JSON in a data folder, and
 * Registro appends timestamped lines to a log in that same folder. Both read the folder on every
 * call, so FijarCarpeta affects only later reads and writes. Registro swallows every failure, so
 * logging never interrupts the caller.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace JalneNex {
    /// <summary>Las opciones de la línea de órdenes (ver README).</summary>
    sealed class Opciones {
        public bool SinUi, Silencioso, UnaVez, AutoLeer, Urgente;
        public string Servidor, Clave, Datos, RunClave, Vincular, InstalarEn, LimpiarCarpeta, Captura, VozArchivo;
        public int LimpiarPid;

        /// <summary>
        /// Scans the arguments once, left to right, and ignores unknown ones. A value option takes
        /// the next argument, or null if there is none, and skips it. --limpiar takes two:
        /// '--limpiar C:\x 42' sets LimpiarCarpeta to C:\x and LimpiarPid to 42, and a non-numeric
        /// id leaves LimpiarPid at 0.
        /// </summary>
        public static Opciones Leer(string[] args) {
            Opciones o = new Opciones();
            for (int i = 0; i < args.Length; i++) {
                string sig = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i]) {
                    case "--sin-ui": o.SinUi = true; break;
                    case "--silencioso": o.Silencioso = true; break;
                    case "--una-vez": o.UnaVez = true; break;
                    case "--auto-leer": o.AutoLeer = true; break;
                    case "--urgente": o.Urgente = true; break;
                    case "--servidor": o.Servidor = sig; i++; break;
                    case "--clave": o.Clave = sig; i++; break;
                    case "--datos": o.Datos = sig; i++; break;
                    case "--run-clave": o.RunClave = sig; i++; break;
                    case "--vincular": o.Vincular = sig; i++; break;
                    case "--instalar-en": o.InstalarEn = sig; i++; break;
                    case "--captura": o.Captura = sig; i++; break;
                    case "--voz-archivo": o.VozArchivo = sig; i++; break;
                    case "--limpiar":
                        o.LimpiarCarpeta = sig;
                        if (i + 2 < args.Length) int.TryParse(args[i + 2], out o.LimpiarPid);
                        i += 2; break;
                }
            }
            return o;
        }
    }

    /// <summary>registro.log en la carpeta de datos. Nunca lanza.</summary>
    static class Registro {
        /// <summary>
        /// Serializes appends so lines from different threads do not interleave.
        /// </summary>
        private static readonly object cerrojo = new object();
        /// <summary>Tras desinstalar ya no se escribe (volvería a crear la carpeta).</summary>
        public static bool Apagado;

        public static void Info(string texto) { Escribir(texto); }

        public static void Error(string donde, Exception e) {
            Escribir("ERROR en " + donde + ": " + (e == null ? "(sin detalle)" : e.ToString()));
        }

        /// <summary>
        /// Recreates the data folder on each write, so logging works before any settings are saved.
        /// </summary>
        private static void Escribir(string linea) {
            if (Apagado) return;
            try {
                lock (cerrojo) {
                    Directory.CreateDirectory(Ajustes.Carpeta);
                    File.AppendAllText(Path.Combine(Ajustes.Carpeta, "registro.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linea + Environment.NewLine);
                }
            } catch (Exception) { }
        }
    }

    /// <summary>A qué usuario está vinculado este equipo (ajustes.json).</summary>
    sealed class Ajustes {
        public string Token, Usuario;

        /// <summary>
        /// Derived from Token, so it is left out of the JSON; an empty or missing token means not
        /// linked.
        /// </summary>
        [ScriptIgnore]
        public bool Vinculado { get { return !String.IsNullOrEmpty(Token); } }

        private static string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalneNex");
        public static string Carpeta { get { return carpeta; } }
        private static string Ruta { get { return Path.Combine(carpeta, "ajustes.json"); } }

        /// <summary>
        /// Resolves to an absolute path now, so a later change of working directory does not move
        /// the folder.
        /// </summary>
        public static void FijarCarpeta(string dir) { carpeta = Path.GetFullPath(dir); }

        /// <summary>
        /// A missing file, unreadable JSON or a null result all yield an empty, unlinked Ajustes
        /// instead of an exception.
        /// </summary>
        public static Ajustes Cargar() {
            try {
                Ajustes a = new JavaScriptSerializer().Deserialize<Ajustes>(File.ReadAllText(Ruta));
                if (a != null) return a;
            } catch (Exception) { }
            return new Ajustes();
        }

        /// <summary>
        /// Unlike Cargar, failures here propagate to the caller.
        /// </summary>
        public void Guardar() {
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Ruta, new JavaScriptSerializer().Serialize(this));
        }

        public static void Borrar() {
            try { File.Delete(Ruta); } catch (Exception e) { Registro.Error("borrar ajustes", e); }
        }
    }
}
