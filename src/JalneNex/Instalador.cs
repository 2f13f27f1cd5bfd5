/*
 * Manages a per-user copy of the program under the local application-data Programs folder, its
 * entry in the current user's Run key, and its removal. Instalar asks a running copy to exit
 * through a named event, then copies the executable and its .config. Desinstalar removes the Run
 * entry, unlinks on the server when a token exists, and deletes the data files. When running from
 * the installed location, it starts a temporary copy with --limpiar, whose Limpiar deletes the
 * install folder after this process ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JalneNex {
    /// <summary>Instalación por usuario (sin administrador), inicio con Windows y desinstalación.</summary>
    static class Instalador {
        public static string ClaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Nombre = "JalneNex";

        public static string CarpetaInstalacion() {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), Nombre);
        }

        public static string ExeInstalado() { return Path.Combine(CarpetaInstalacion(), "JalneNex.exe"); }

        public static bool EsInstalado() { return MismoArchivo(Application.ExecutablePath, ExeInstalado()); }

        private static bool MismoArchivo(string a, string b) {
            return String.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        public static string Instalar(string carpeta, bool inicio) {
            // Si ya hay una copia funcionando se le pide salir, para poder reemplazarla.
            try {
                // OpenExisting throws when no copy is running, which skips the wait. Otherwise the
                // two-second pause lets that copy release the executable before it is overwritten.
                using (EventWaitHandle salir = EventWaitHandle.OpenExisting(@"Local\JalneNex_Salir")) salir.Set();
                Thread.Sleep(2000);
            } catch (Exception) { }
            Directory.CreateDirectory(carpeta);
            string origen = Application.ExecutablePath;
            string exe = Path.Combine(carpeta, "JalneNex.exe");
            // Copying is skipped when running from the target itself, since a file cannot be
            // copied onto itself.
            if (!MismoArchivo(origen, exe)) {
                File.Copy(origen, exe, true);
                if (File.Exists(origen + ".config")) File.Copy(origen + ".config", exe + ".config", true);
            }
            if (inicio) PonerInicio(exe, true);
            Registro.Info("instalado en " + carpeta);
            return exe;
        }

        public static bool EnInicio() {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ClaveRun))
                return k != null && k.GetValue(Nombre) != null;
        }

        public static void PonerInicio(string exe, bool si) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ClaveRun)) {
                // Quoted so a path with spaces still starts; DeleteValue with false does not throw
                // when the entry is absent.
                if (si) k.SetValue(Nombre, "\"" + exe + "\"");
                else k.DeleteValue(Nombre, false);
            }
        }

        public static void Desinstalar(Ajustes aj) {
            try { PonerInicio(null, false); } catch (Exception e) { Registro.Error("desinstalar", e); }
            if (aj.Vinculado) {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["p_token"] = aj.Token;
                Servidor.Rpc("avisos_agente_desvincular", p);
            }
            Registro.Info("desinstalado");
            // Set after the last log line and before registro.log is deleted; otherwise a later
            // log call would recreate the folder and file.
            Registro.Apagado = true;
            foreach (string f in new string[] { "ajustes.json", "avisos.json", "registro.log" })
                try { File.Delete(Path.Combine(Ajustes.Carpeta, f)); } catch (Exception) { }
            try { Directory.Delete(Ajustes.Carpeta); } catch (Exception) { } // solo si quedó vacía
            if (!EsInstalado()) return;
            // El programa no puede borrar su propia carpeta: lo hace una copia temporal cuando este termine.
            int pid = Process.GetCurrentProcess().Id;
            // The process id keeps temporary names distinct, and it is passed on so Limpiar can
            // wait for this process.
            string tmp = Path.Combine(Path.GetTempPath(), "JalneNex-limpiar-" + pid + ".exe");
            File.Copy(Application.ExecutablePath, tmp, true);
            Process.Start(new ProcessStartInfo(tmp, "--limpiar \"" + CarpetaInstalacion() + "\" " + pid) { UseShellExecute = false });
        }

        public static int Limpiar(string carpeta, int pid) {
            // Sin WaitForExit: en Mono no espera a un proceso que no es hijo de este.
            try {
                // Polls for at most 600 × 100 ms, about 60 seconds.
                using (Process p = Process.GetProcessById(pid))
                    for (int i = 0; i < 600 && !p.HasExited; i++) Thread.Sleep(100);
            } catch (Exception) { } // ya terminó
            // Retries up to 20 times, 500 ms apart, while files may still be locked. Returns 0 on
            // success, including when the folder is already gone, and 1 if every attempt failed.
            for (int i = 0; i < 20; i++) {
                try {
                    if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
                    return 0;
                } catch (Exception) { Thread.Sleep(500); }
            }
            return 1;
        }
    }
}
