/*
 * Entry point of a desktop notice client that picks one mode from the command-line options. Before
 * any mode runs, it installs error-logging handlers and applies overrides for the server address,
 * key, data folder and Run key. The modes are cleanup, a sample notice rendered to PNG, sample
 * speech saved to a file, linking from the command line, silent install, or the normal run. The
 * normal run offers installation on first use. Otherwise it keeps a single instance with a named
 * mutex and signals an already running copy through a named event. Exit codes: 0 success, 1
 * unhandled error, 2 linking failed, 3 no voice.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace JalneNex
{
    static class Programa
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            // Any failure of the DPI call is swallowed so startup continues without DPI awareness.
            try { SetProcessDPIAware(); } catch { }
            // CatchException sends UI-thread exceptions to ThreadException, so they are logged and
            // the message loop keeps running.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Registro.Error("interfaz", e.Exception);
            // Exceptions on other threads are only logged here; this event cannot keep the process
            // alive.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Registro.Error("fatal", e.ExceptionObject as Exception);
            Opciones op = Opciones.Leer(args);
            // Assignment replaces the enabled protocol set, so later HTTPS calls use TLS 1.2 only.
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; } catch { }
            // These overrides must be applied before the mode checks below, because every mode
            // reads them.
            if (op.Servidor != null) Servidor.BaseUrl = op.Servidor;
            if (op.Clave != null) Servidor.Clave = op.Clave;
            if (op.Datos != null) Ajustes.FijarCarpeta(op.Datos);
            if (op.RunClave != null) Instalador.ClaveRun = op.RunClave;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // The checks run in order of precedence: if several mode options are given, only
                // the first one found runs.
                if (op.LimpiarCarpeta != null) return Instalador.Limpiar(op.LimpiarCarpeta, op.LimpiarPid);
                if (op.Captura != null) return Captura(op);
                if (op.VozArchivo != null) return VozArchivo(op);
                if (op.Vincular != null) return VincularPorLinea(op);
                if (op.InstalarEn != null) { Instalador.Instalar(op.InstalarEn, false); return 0; }

                return Ejecutar(op);
            }
            catch (Exception ex)
            {
                // The message box is skipped in silent or no-UI runs, and the process still exits
                // with code 1.
                Registro.Error("Main", ex);
                try
                {
                    if (!op.Silencioso && !op.SinUi)
                        MessageBox.Show("JalneNex tuvo un problema:\n\n" + ex.Message, "JalneNex",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { }
                return 1;
            }
        }

        private static int Ejecutar(Opciones op)
        {
            // A data folder override marks a test run, which skips the installation check and uses
            // its own mutex.
            bool prueba = op.Datos != null;

            if (!prueba && !Instalador.EsInstalado())
                return PrimeraVez(op);

            bool creado;
            // In test runs the name gets a suffix hashed from the lower-cased folder path, so
            // copies using different folders can run side by side.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true,
                "Local\\JalneNex_Unico" + (prueba ? "_" + Math.Abs(Ajustes.Carpeta.ToLowerInvariant().GetHashCode()) : ""), out creado))
            {
                // A second instance sets the auto-reset show event so the running copy can react,
                // then exits with code 0; errors are ignored.
                if (!creado)
                {
                    try
                    {
                        using (System.Threading.EventWaitHandle ev = new System.Threading.EventWaitHandle(false,
                            System.Threading.EventResetMode.AutoReset, "Local\\JalneNex_Mostrar"))
                            ev.Set();
                    }
                    catch { }
                    return 0;
                }
                Registro.Info("inicia 1.0.0" + (op.SinUi ? " (sin interfaz)" : "") + " en " + Ajustes.Carpeta);
                Contexto ctx = new Contexto(op);
                Application.Run(ctx);
                Registro.Info("termina");
                // Keeps the mutex referenced until Application.Run has returned.
                GC.KeepAlive(mutex);
            }
            return 0;
        }

        private static int PrimeraVez(Opciones op)
        {
            // Finding the installed executable switches the prompt to update wording.
            bool yaInstalado = System.IO.File.Exists(Instalador.ExeInstalado());
            string pregunta = yaInstalado
                ? "JalneNex ya está instalado en este equipo.\n\n¿Actualizarlo con este archivo? (se conserva la vinculación)"
                : "JalneNex va a instalarse en este equipo para recibir los avisos de tu equipo de trabajo con notificación y voz.\n\n"
                + "• Se instala solo para tu usuario de Windows (no pide permisos de administrador).\n"
                + "• Queda en segundo plano, con un icono junto al reloj, y se inicia con Windows.\n"
                + "• Puedes quitarlo cuando quieras desde ese icono (Desinstalar).\n\n¿Instalar ahora?";
            if (MessageBox.Show(pregunta, "JalneNex 1.0.0", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 0;
            // After installing, the installed copy is started from its own folder and this process
            // exits with code 0.
            string exe = Instalador.Instalar(Instalador.CarpetaInstalacion(), true);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(exe) });
            return 0;
        }

        private static int VincularPorLinea(Opciones op)
        {
            string error;
            // The code is stripped of every non-alphanumeric character, so "AB-12 34" becomes
            // "AB1234"; on failure the error is logged and 2 is returned.
            Ajustes a = Vinculacion.Vincular(System.Text.RegularExpressions.Regex.Replace(op.Vincular, "[^0-9A-Za-z]", ""), Environment.MachineName, out error);
            Registro.Info(a != null ? "vinculacion por linea: ok (" + a.Usuario + ")" : "vinculacion por linea: " + error);
            return a != null ? 0 : 2;
        }

        // -- captura/voz para comprobacion local -------------------------------
        private static int Captura(Opciones op)
        {
            // Builds a fixed sample notice, whose text depends on the urgent option, and saves its
            // drawn window as a PNG at the given path.
            Aviso a = new Aviso();
            a.Id = "ejemplo"; a.De = "ger"; a.Urgente = op.Urgente; a.Creado = DateTime.Now;
            a.Mensaje = op.Urgente
                ? "Corte de luz en la oficina en 10 minutos. Guarden su trabajo y cierren los archivos abiertos."
                : "Reunión general en la sala 2 en 5 minutos. Traigan sus pendientes del día.";
            using (VentanaAviso v = new VentanaAviso(a, false))
            using (System.Drawing.Bitmap b = v.Dibujar()) b.Save(op.Captura, ImageFormat.Png);
            return 0;
        }

        private static int VozArchivo(Opciones op)
        {
            Aviso a = new Aviso();
            a.De = "ger"; a.Urgente = op.Urgente;
            a.Mensaje = "Reunión general en la sala 2 en 5 minutos.";
            using (Voz v = new Voz())
            {
                Registro.Info("voz elegida: " + (v.Disponible ? v.Nombre : "ninguna en espanol"));
                // Returns 3 without writing a file when no voice is available.
                if (!v.Disponible) return 3;
                v.AArchivo(op.VozArchivo, Voz.TextoDeVoz(a));
            }
            return 0;
        }
    }

    internal static class ConfigServidor
    {
        public const string Url = "{{SUPABASE_URL}}";
        public const string Clave = "{{SUPABASE_PUBLISHABLE_KEY}}";
    }
}
