/*
 * Tests the agent in two ways. Some tests run JalneNex.exe as a child process against a private
 * data folder and check its exit code, log and files. Others call Servidor, Vinculacion, Aviso,
 * Voz and Instalador directly in this process. Each test instance gets its own temporary folder,
 * and Dispose deletes it and kills any ServidorAvisos process that the test started. Tests that
 * need a server call ArrancarServidor first. It starts ServidorAvisos on a free loopback port with
 * a copy of the sample state, and it points the static Servidor settings and the Ajustes folder at
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Servidor, Ajustes e Instalador son estáticos: las pruebas van de a una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalneNex.Tests {
    public class Pruebas : IDisposable {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh GUID-named folder
        /// and no data or log carries over between tests.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "jalnenex-" + Guid.NewGuid().ToString("N"));
        private Process servidor;
        private string url;

        public Pruebas() { Directory.CreateDirectory(dir); }

        public void Dispose() {
            if (servidor != null) servidor.Kill();
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        private static Process Iniciar(string exe, string args) {
            // The executables are resolved next to the test assembly, not through PATH.
            return Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), args) { UseShellExecute = false });
        }

        private int Correr(string args) {
            using (Process p = Iniciar("JalneNex.exe", "--datos \"" + dir + "\" " + args)) {
                // The wait is capped at 60 seconds, so a hung program fails this assert instead of
                // blocking the run.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        private string Log() { return File.ReadAllText(Path.Combine(dir, "registro.log")); }

        private void ArrancarServidor() {
            // Port 0 makes the OS choose a free port. The listener is stopped at once so that
            // ServidorAvisos can bind that port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // The relative path climbs five levels from the test output folder to the sample
            // state. Each test copies it, so the server's writes land only in this test's folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/ServidorAvisos/estado-ejemplo.json"), Path.Combine(dir, "estado.json"));
            servidor = Iniciar("ServidorAvisos.exe", "--puerto " + puerto + " --clave K --estado \"" + Path.Combine(dir, "estado.json") + "\"");
            url = "http://127.0.0.1:" + puerto;
            Servidor.BaseUrl = url;
            Servidor.Clave = "K";
            Ajustes.FijarCarpeta(dir);
            // Polls up to 100 times, 100 ms apart, until the server replies at all. An empty
            // parameter object still gets a 200 reply (ok false, since the token is missing), and
            // any reply counts as Conectado.
            for (int i = 0; i < 100 && !Servidor.Rpc("avisos_agente_pendientes", new Dictionary<string, object>()).Conectado; i++) Thread.Sleep(100);
        }

        private string Contra() { return "--servidor " + url + " --clave K "; }

        private Dictionary<string, object> Estado() {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(dir, "estado.json")));
        }

        [Fact]
        public void Captura_DibujaLaVentanaYElUrgenteSeDistingue() {
            string a = Path.Combine(dir, "a.png"), b = Path.Combine(dir, "b.png");
            Assert.Equal(0, Correr("--captura \"" + a + "\""));
            Assert.Equal(0, Correr("--captura \"" + b + "\" --urgente"));
            using (Bitmap normal = new Bitmap(a))
            using (Bitmap urgente = new Bitmap(b)) {
                // The pixel at (3, 90) near the left edge is expected to be bluer in the normal
                // capture and redder in the urgent one.
                Assert.True(normal.GetPixel(3, 90).B > normal.GetPixel(3, 90).R);
                Assert.True(urgente.GetPixel(3, 90).R > urgente.GetPixel(3, 90).B);
            }
        }

        [Fact]
        public void VozArchivo_EscribeUnWavConVozEnEspanol() {
            string wav = Path.Combine(dir, "a.wav");
            Assert.Equal(0, Correr("--voz-archivo \"" + wav + "\""));
            byte[] b = File.ReadAllBytes(wav);
            // The file must exceed 22050 bytes. The loop skips the 44-byte WAV header, reads
            // 16-bit little-endian samples and counts those louder than 3000, so a silent file
            // fails.
            Assert.True(b.Length > 22050);
            int fuertes = 0;
            for (int i = 44; i + 1 < b.Length; i += 2) if (Math.Abs((int)BitConverter.ToInt16(b, i)) > 3000) fuertes++;
            Assert.True(fuertes > 1000);
            Assert.Contains("voz elegida: Spanish", Log());
        }

        [Fact]
        public void Voz_HablaYCallaConLaVozEnEspanol() {
            // Passes if Disponible is true and neither Decir nor Callar throws; the sound itself
            // is not checked.
            using (Voz v = new Voz()) {
                Assert.True(v.Disponible);
                v.Decir("Aviso de ger. Prueba.");
                v.Callar();
            }
        }

        [Fact]
        public void InstalarEnYLimpiar_CopiaElProgramaYLuegoLoBorraCuandoTerminaElProceso() {
            string carpeta = Path.Combine(dir, "programa");
            Assert.Equal(0, Correr("--instalar-en \"" + carpeta + "\""));
            Assert.True(File.Exists(Path.Combine(carpeta, "JalneNex.exe")));
            Assert.True(File.Exists(Path.Combine(carpeta, "JalneNex.exe.config")));

            // The sleep process plays a program that is still running. --limpiar gets its id and
            // must wait for it to exit before deleting the folder, so HasExited is already true
            // when Correr returns.
            using (Process ocupado = Process.Start("sleep", "2")) {
                Assert.Equal(0, Correr("--limpiar \"" + carpeta + "\" " + ocupado.Id));
                Assert.True(ocupado.HasExited);
            }
            Assert.False(Directory.Exists(carpeta));
        }

        [Fact]
        public void Aviso_VuelveIgualPorADiccionarioYLeeHorasConDesfase() {
            Aviso a = new Aviso();
            a.Id = "17"; a.De = "ger"; a.Mensaje = "Hola"; a.Urgente = true; a.YaVisto = true;
            // Whole seconds in local time, so the value survives the UTC text format unchanged.
            a.Creado = new DateTime(2026, 12, 11, 9, 30, 0, DateTimeKind.Local);
            // The round trip passes through real JSON text, so DesdeDiccionario receives the types
            // the serializer actually produces.
            Aviso b = Aviso.DesdeDiccionario((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                new JavaScriptSerializer().Serialize(a.ADiccionario())));
            Assert.Equal(new object[] { a.Id, a.De, a.Mensaje, a.Urgente, a.YaVisto, a.Creado },
                         new object[] { b.Id, b.De, b.Mensaje, b.Urgente, b.YaVisto, b.Creado });

            Dictionary<string, object> d = new Dictionary<string, object>();
            // An explicit +02:00 offset: 11:30 there is 09:30 UTC, and the assert compares in
            // local time.
            d["creado"] = "2026-12-11T11:30:00+02:00";
            Assert.Equal(new DateTime(2026, 12, 11, 9, 30, 0, DateTimeKind.Utc).ToLocalTime(), Aviso.DesdeDiccionario(d).Creado);
        }

        [Fact]
        public void Servidor_SinServidorOConUrlMalaNoEstaConectado() {
            // Both URLs must give no reply: Estado stays 0 and Objeto is still the empty
            // dictionary. BaseUrl is left changed here, and later server tests set it again in
            // ArrancarServidor.
            foreach (string u in new string[] { "http://127.0.0.1:1", ConfigServidor.Url }) {
                Servidor.BaseUrl = u;
                Servidor.Respuesta r = Servidor.Rpc("avisos_agente_pendientes", new Dictionary<string, object>());
                Assert.False(r.Conectado);
                Assert.False(r.Ok);
                Assert.Equal(0, r.Estado);
                Assert.NotNull(r.Objeto);
            }
        }

        [Fact]
        public void Inicio_PonerYQuitarLaEntradaRun() {
            // A random subkey keeps the test apart from any other Run entry.
            Instalador.ClaveRun = @"Software\JalneNexPruebas\" + Guid.NewGuid().ToString("N");
            Instalador.PonerInicio("/x/JalneNex.exe", true);
            Assert.True(Instalador.EnInicio());
            Instalador.PonerInicio("/x/JalneNex.exe", false);
            Assert.False(Instalador.EnInicio());
        }

        [Fact]
        public void VincularPorLinea_CodigoBuenoYLuegoUsado() {
            ArrancarServidor();
            Assert.Equal(0, Correr(Contra() + "--vincular ABC-123"));
            Ajustes a = Ajustes.Cargar();
            Assert.True(a.Vinculado);
            Assert.Equal("ana", a.Usuario);
            // The same code written without the hyphen is then refused: the server deletes a code
            // after one use, so exit code 2 and the server's error text in the log are expected.
            Assert.Equal(2, Correr(Contra() + "--vincular ABC123"));
            Assert.Contains("Código no válido", Log());
        }

        [Fact]
        public void SondeoSinUi_RegistraLosAvisosYLosMarcaLeidos() {
            ArrancarServidor();
            string error;
            // Links in-process, saving the settings in the test folder (set by FijarCarpeta) that
            // the child process then reads through --datos.
            Assert.NotNull(Vinculacion.Vincular("ABC123", "PC1", out error));
            // --una-vez does a single poll, and --auto-leer has the agent report the notices as
            // read, which the state-file check below confirms.
            Assert.Equal(0, Correr(Contra() + "--sin-ui --una-vez --auto-leer"));
            Assert.Contains("AVISO de ger: Reunión general", Log());
            Assert.Contains("AVISO urgente de ger: Corte de luz", Log());
            foreach (object o in (System.Collections.IEnumerable)Estado()["avisos"])
                Assert.Equal(true, ((Dictionary<string, object>)o)["leido"]);
        }

        [Fact]
        public void TokenQuitadoEnElServidor_DesvinculaEsteEquipo() {
            ArrancarServidor();
            // The server does not know this token and answers ok false. The agent is expected to
            // drop its link and still exit with 0.
            Ajustes a = new Ajustes();
            a.Token = "no-existe";
            a.Guardar();
            Assert.Equal(0, Correr(Contra() + "--sin-ui --una-vez"));
            Assert.False(Ajustes.Cargar().Vinculado);
        }

        [Fact]
        public void Desinstalar_DesvinculaEnElServidorYBorraLosDatos() {
            ArrancarServidor();
            Instalador.ClaveRun = @"Software\JalneNexPruebas\" + Guid.NewGuid().ToString("N");
            string error;
            Ajustes a = Vinculacion.Vincular("ABC123", "PC1", out error);
            Instalador.PonerInicio("/x/JalneNex.exe", true);
            Instalador.Desinstalar(a);
            // Desinstalar may leave this static flag set, so it is cleared before the next test.
            Registro.Apagado = false;
            Assert.False(Instalador.EnInicio());
            // An empty agent table shows that Desinstalar unlinked the token on the server; the
            // missing ajustes.json shows the local data was deleted.
            Assert.Empty((Dictionary<string, object>)Estado()["agentes"]);
            Assert.False(File.Exists(Path.Combine(dir, "ajustes.json")));
        }

        [Fact]
        public void ClaveErronea_OkFalseConElMensajeDelServidor() {
            ArrancarServidor();
            // The server is still running but the key differs, so it answers 401 with a message.
            // This goes through the WebException path in Rpc that reads the error body.
            Servidor.Clave = "otra";
            Servidor.Respuesta r = Servidor.Rpc("avisos_agente_pendientes", new Dictionary<string, object>());
            Assert.True(r.Conectado);
            Assert.False(r.Ok);
            Assert.Equal(401, r.Estado);
            Assert.Equal("Invalid API key", r.Mensaje);
        }
    }
}
