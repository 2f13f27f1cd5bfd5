/*
 * Runs a tray notification agent. A background thread polls the server for pending notices, and
 * the UI thread shows them as stacked popup windows with a tone and speech, keeps a 20-item
 * history on disk and reports receipt and reading back to the server. The poll thread and the
 * signal thread reach window and list state only through `ui.Post`. The settings object `aj` is
 * reassigned by both the UI thread and the poll thread. The `despertar` event cuts the poll wait
 * short when the machine is linked or the program exits. The tray icon image is drawn in code
 * rather than loaded from a file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace JalneNex {
    /// <summary>
    /// Produces the tray icon at run time from a drawing, so no icon resource is needed.
    /// </summary>
    static class IconoPropio {
        /// <summary>
        /// `GetHicon` creates an unmanaged icon handle that the garbage collector does not free, so
        /// it is released through this call.
        /// </summary>
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);

        /// <summary>
        /// Draws at 32 pixels and returns an icon that owns its own data, so the temporary handle
        /// can be destroyed before returning.
        /// </summary>
        public static Icon Crear() {
            using (Bitmap bmp = Dibujar(32)) {
                IntPtr h = bmp.GetHicon();
                try {
                    // `Icon.FromHandle` does not own the handle, so the clone is what stays valid
                    // after `DestroyIcon` runs in the finally block.
                    return (Icon)Icon.FromHandle(h).Clone();
                } finally {
                    DestroyIcon(h);
                }
            }
        }

        /// <summary>
        /// Draws on an n×n transparent bitmap: a filled disc inset by 1 pixel, a white diamond
        /// whose half-diagonal is 26% of n, and a centre dot whose diameter is 14% of n. For n=32
        /// the centre is 16, r is 8.32 and the dot is 4.48 wide starting at 13.76. The caller owns
        /// and must dispose the returned bitmap.
        /// </summary>
        public static Bitmap Dibujar(int n) {
            Bitmap b = new Bitmap(n, n);
            using (Graphics g = Graphics.FromImage(b)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (SolidBrush fondo = new SolidBrush(Color.FromArgb(14, 101, 119)))
                    g.FillEllipse(fondo, 1, 1, n - 2, n - 2);
                float c = n / 2f;
                float r = n * 0.26f;
                PointF[] rombo = {
                    new PointF(c, c - r), new PointF(c + r, c),
                    new PointF(c, c + r), new PointF(c - r, c) };
                // The pen width is n/11 with a floor of 1.5, so the outline stays visible at small
                // sizes: n=32 gives about 2.91, while n=16 gives 1.45 and is raised to 1.5.
                using (Pen p = new Pen(Color.White, Math.Max(1.5f, n / 11f)))
                    g.DrawPolygon(p, rombo);
                using (SolidBrush punto = new SolidBrush(Color.FromArgb(199, 162, 74)))
                    g.FillEllipse(punto, c - n * 0.07f, c - n * 0.07f, n * 0.14f, n * 0.14f);
            }
            return b;
        }
    }

    /// <summary>
    /// La aplicación en sí. Trae: el icono junto al reloj, la comunicación con la base
    /// y la cola de los avisos que siguen llegando.
    /// </summary>
    sealed class Contexto : ApplicationContext {
        private readonly Opciones op;
        /// <summary>
        /// When true there is no tray icon, voice or timer, and incoming notices are only written
        /// to the log.
        /// </summary>
        private readonly bool sinUi;
        /// <summary>
        /// The UI thread's context, captured once; the poll and signal threads post all window,
        /// queue and history work through it.
        /// </summary>
        private readonly SynchronizationContext ui;

        private NotifyIcon icono;
        private ToolStripMenuItem itemEstado, itemVincular, itemInicio;
        private Voz voz;
        /// <summary>
        /// Current link settings, including the token used in every call. They are replaced as a
        /// whole by linking, unlinking, or the poll loop when the server rejects the token.
        /// </summary>
        private Ajustes aj;

        /// <summary>
        /// The poll loop sleeps on this event between passes; setting it ends the sleep early.
        /// </summary>
        private readonly ManualResetEvent despertar = new ManualResetEvent(false);
        private Thread hilo;
        /// <summary>
        /// Read by the poll thread and the signal thread to know when to stop.
        /// </summary>
        private volatile bool terminar;
        private System.Windows.Forms.Timer repetidor;
        private string estado = "";

        /// <summary>
        /// Open popups in the order they were opened, so the last entry is the newest. Non-urgent
        /// notices are held at three windows, but urgent ones can push the count higher.
        /// </summary>
        private readonly List<VentanaAviso> abiertas = new List<VentanaAviso>();
        /// <summary>
        /// Notices waiting for a free window slot, in arrival order.
        /// </summary>
        private readonly Queue<Aviso> cola = new Queue<Aviso>();
        /// <summary>
        /// IDs already taken from the server since the last link. It is locked because the poll
        /// thread adds to it while the UI thread clears it on relinking.
        /// </summary>
        private readonly HashSet<string> vistos = new HashSet<string>();
        /// <summary>
        /// Recent server notices with the newest first, capped at 20 and mirrored to `avisos.json`.
        /// </summary>
        private readonly List<Aviso> historial = new List<Aviso>();
        private readonly string exePropio;

        public Contexto(Opciones o) {
            op = o;
            sinUi = o.SinUi;
            exePropio = Application.ExecutablePath;

            // El hilo de la interfaz tiene que tener una SynchronizationContext de
            // Windows Forms.
            if (SynchronizationContext.Current == null) SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Captured only after a context is guaranteed to exist, so later posts from other
            // threads land on this thread's message loop.
            ui = SynchronizationContext.Current;
            // Settings and history are loaded before the poll thread starts, so its first pass
            // already sees the token.
            aj = Ajustes.Cargar();
            CargarHistorial();

            if (!sinUi) {
                voz = new Voz();
                ConstruirIcono();
                // A Windows Forms timer ticks on the UI thread, so `RepetirUrgentes` can read
                // `abiertas` directly; every 6 seconds it checks whether an urgent notice is due
                // to sound again.
                repetidor = new System.Windows.Forms.Timer(); repetidor.Interval = 6000;
                repetidor.Tick += delegate { RepetirUrgentes(); };
                repetidor.Start();
                ActualizarEstado(aj.Vinculado ? "Conectando…" : "Sin vincular");
                EscucharSenales();
            }

            // A background thread, so it does not keep the process alive once the message loop
            // ends.
            hilo = new Thread(Bucle); hilo.IsBackground = true; hilo.Name = "sondeo"; hilo.Start();

            // Sin vincular: preguntar a qué usuario pertenece este equipo.
            if (!sinUi && !aj.Vinculado && !op.Silencioso)
                ui.Post(delegate { Vincular(); }, null);
            else if (!sinUi && !op.Silencioso && aj.Vinculado)
                Globo("JalneNex está funcionando en segundo plano.", ToolTipIcon.Info);
        }

        // ------------------------------------------------------------------ icono

        private void ConstruirIcono() {
            icono = new NotifyIcon();
            icono.Icon = IconoPropio.Crear();
            icono.Text = "JalneNex";

            ContextMenuStrip m = new ContextMenuStrip();
            ToolStripMenuItem titulo = new ToolStripMenuItem("JalneNex 1.0.0");
            titulo.Enabled = false;
            m.Items.Add(titulo);
            itemEstado = new ToolStripMenuItem("Sin vincular"); itemEstado.Enabled = false;
            m.Items.Add(itemEstado);
            m.Items.Add(new ToolStripSeparator());

            itemVincular = new ToolStripMenuItem("Vincular este equipo…");
            itemVincular.Click += delegate {
                if (aj.Vinculado) Desvincular(); else Vincular();
            };
            m.Items.Add(itemVincular);

            ToolStripMenuItem probar = new ToolStripMenuItem("Probar aviso (ventana, sonido y voz)");
            probar.Click += delegate { Probar(); };
            m.Items.Add(probar);

            ToolStripMenuItem ultimos = new ToolStripMenuItem("Ver últimos avisos…");
            ultimos.Click += delegate { VerUltimos(); };
            m.Items.Add(ultimos);

            ToolStripMenuItem abrir = new ToolStripMenuItem("Abrir Sistema Obralin");
            abrir.Click += delegate { AbrirSitio(); };
            m.Items.Add(abrir);

            m.Items.Add(new ToolStripSeparator());
            itemInicio = new ToolStripMenuItem("Iniciar con Windows");
            itemInicio.CheckOnClick = false;
            itemInicio.Click += delegate { AlternarInicio(); };
            m.Items.Add(itemInicio);

            ToolStripMenuItem desinstalar = new ToolStripMenuItem("Desinstalar…");
            desinstalar.Click += delegate { PreguntarDesinstalar(); };
            m.Items.Add(desinstalar);

            ToolStripMenuItem salir = new ToolStripMenuItem("Salir");
            salir.Click += delegate { Terminar(); };
            m.Items.Add(salir);

            // The startup entry and the link state can change outside the menu (for example, the
            // poll loop unlinks the machine), so both are re-read every time the menu opens.
            m.Opening += delegate {
                itemInicio.Checked = Instalador.EnInicio();
                itemVincular.Text = aj.Vinculado ? "Desvincular este equipo…" : "Vincular este equipo…";
            };

            icono.ContextMenuStrip = m;
            // A double click shows the history when linked and starts linking otherwise.
            icono.DoubleClick += delegate {
                if (aj.Vinculado) VerUltimos(); else Vincular();
            };
            icono.Visible = true;
        }

        private void ActualizarEstado(string e) {
            estado = e;
            if (sinUi) return;
            // The user name is appended only when the machine is linked and a name is known, e.g.
            // "Conectado · ana".
            string persona = aj.Vinculado && !String.IsNullOrEmpty(aj.Usuario) ? " · " + aj.Usuario : "";
            string texto = "JalneNex · " + e + persona;
            if (itemEstado != null) itemEstado.Text = e + persona;
            // `NotifyIcon.Text` throws for text longer than 63 characters, so the tooltip is cut
            // to 62.
            if (icono != null) icono.Text = texto.Length > 62 ? texto.Substring(0, 62) : texto;
        }

        private void Globo(string texto, ToolTipIcon tipo) {
            if (sinUi || icono == null) return;
            // A failure to show a balloon is ignored so it cannot interrupt the caller.
            try { icono.ShowBalloonTip(4000, "JalneNex", texto, tipo); } catch (Exception) { }
        }

        /// <summary>
        /// Escucha las señales de otra copia del programa: una pide salir y la otra
        /// pide avisar que esta ya está funcionando.
        /// </summary>
        private void EscucharSenales() {
            // Named events in the session-local namespace let another running copy ask this one to
            // exit or to announce itself. The 1-second timeout makes the loop re-check `terminar`
            // regularly. `WaitAny` returns 0 for exit, 1 for show, or a timeout value that neither
            // branch handles. Auto-reset means each `Set` is delivered once.
            new Thread(delegate() {
                try {
                    using (EventWaitHandle salir = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\JalneNex_Salir"))
                    using (EventWaitHandle mostrar = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\JalneNex_Mostrar")) {
                        WaitHandle[] senales = { salir, mostrar };
                        while (!terminar) {
                            int s = WaitHandle.WaitAny(senales, 1000);
                            if (s == 0) { ui.Post(delegate { Terminar(); }, null); break; }
                            if (s == 1) ui.Post(delegate {
                                Globo(aj.Vinculado ? "JalneNex ya está funcionando (junto al reloj)."
                                                   : "JalneNex está sin vincular: clic derecho en su icono › Vincular.",
                                      ToolTipIcon.Info);
                            }, null);
                        }
                    }
                } catch (Exception e) { Registro.Error("senales", e); }
            }) { IsBackground = true }.Start();
        }

        // ------------------------------------------------------------------ acciones

        private void Vincular() {
            // On success the new settings replace the old ones and the seen IDs are cleared, so
            // notices for the new user appear even if their IDs were seen before. Setting the
            // event makes the poller query right away instead of after its 3-second unlinked wait.
            using (FormVincular f = new FormVincular()) {
                if (f.ShowDialog() == DialogResult.OK && f.Resultado != null) {
                    aj = f.Resultado;
                    lock (vistos) vistos.Clear();
                    ActualizarEstado("Conectando…");
                    Globo("Listo: este equipo quedó vinculado como " + aj.Usuario + ". Los avisos del equipo te llegarán aquí.", ToolTipIcon.Info);
                    despertar.Set();
                }
            }
        }

        private void Desvincular() {
            if (MessageBox.Show("¿Desvincular este equipo? Dejarás de recibir los avisos aquí hasta que lo vincules otra vez.",
                "JalneNex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The token is copied before `aj` is replaced, so the background call still unlinks
            // the old token. Local settings are cleared without waiting for that call to finish.
            string tok = aj.Token;
            ThreadPool.QueueUserWorkItem(delegate {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["p_token"] = tok;
                Servidor.Rpc("avisos_agente_desvincular", p);
            });
            Ajustes.Borrar();
            aj = new Ajustes();
            ActualizarEstado("Sin vincular");
        }

        private void Probar() {
            Aviso a = new Aviso();
            // The "prueba-" prefix makes `CerrarConfirmados` and `Cerrar` skip the notice, so it
            // is never reported to the server. Passing false also keeps it out of the history.
            a.Id = "prueba-" + Guid.NewGuid().ToString("N");
            a.Mensaje = "Esto es una prueba de JalneNex. Si ves esta ventana y escuchas la voz, todo está funcionando.";
            a.De = String.IsNullOrEmpty(aj.Usuario) ? "JalneNex" : aj.Usuario;
            a.Urgente = false;
            a.Creado = DateTime.Now;
            Mostrar(a, false);
        }

        private void VerUltimos() {
            // The dialog gets a copy, so later changes to the history cannot alter the list it is
            // showing.
            using (FormUltimos f = new FormUltimos(new List<Aviso>(historial))) f.ShowDialog();
        }

        private void AbrirSitio() {
            try { Process.Start("https://avisos-portal.example"); } catch (Exception e) { Registro.Error("abrir sitio", e); }
        }

        private void AlternarInicio() {
            // The new state is the opposite of what is currently registered, read at click time.
            try { Instalador.PonerInicio(exePropio, !Instalador.EnInicio()); }
            catch (Exception e) {
                Registro.Error("inicio", e);
                MessageBox.Show("No se pudo cambiar el inicio con Windows: " + e.Message, "JalneNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void PreguntarDesinstalar() {
            if (MessageBox.Show("¿Desinstalar JalneNex de este equipo?\n\nSe quitará del inicio de Windows, se desvinculará y se borrarán sus archivos. Dejarás de recibir los avisos del equipo aquí.",
                "JalneNex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Runs before `Terminar`, while `aj` still holds the token.
            Instalador.Desinstalar(aj);
            Terminar();
        }

        /// <summary>
        /// The flag is set before the event so a poll loop woken by the event sees it and exits.
        /// `ExitThread` ends this context's message loop.
        /// </summary>
        private void Terminar() {
            terminar = true;
            despertar.Set();
            try { if (repetidor != null) repetidor.Stop(); } catch (Exception) { }
            try { if (icono != null) { icono.Visible = false; icono.Dispose(); } } catch (Exception) { }
            try { if (voz != null) { voz.Callar(); voz.Dispose(); } } catch (Exception) { }
            ExitThread();
        }

        // ------------------------------------------------------------------ sondeo

        private void Bucle() {
            // `fallos` counts consecutive failed passes and sets a back-off of min(60, 10×fallos)
            // seconds: 10, 20, 30 … then 60 from the sixth failure. An unlinked machine is checked
            // every 3 seconds, a successful pass waits 20 seconds unless the server suggests
            // otherwise, and an exception waits 30.
            int fallos = 0;
            while (!terminar) {
                int espera = 20;
                try {
                    if (!aj.Vinculado) {
                        espera = 3;
                    } else {
                        Dictionary<string, object> p = new Dictionary<string, object>();
                        p["p_token"] = aj.Token;
                        p["p_version"] = "1.0.0";
                        Servidor.Respuesta r = Servidor.Rpc("avisos_agente_pendientes", p);
                        object ok;
                        if (!r.Conectado) {
                            fallos++;
                            espera = Math.Min(60, 10 * fallos);
                            if (fallos == 1) {
                                // Only the first failure in a streak is logged and shown, so an
                                // outage does not flood the log or repeat the status update.
                                Registro.Info("sin conexion: " + r.Mensaje);
                                ui.Post(delegate { ActualizarEstado("Sin conexión"); }, null);
                            }
                        } else if (!r.Ok) {
                            fallos++;
                            espera = Math.Min(60, 10 * fallos);
                            Registro.Info("respuesta " + r.Estado + " " + r.Mensaje);
                        } else if (r.Objeto.TryGetValue("ok", out ok) && ok is bool && !(bool)ok) {
                            // Quedó desvinculado desde el sistema: se limpia y se le avisa.
                            Registro.Info("el token ya no sirve: se desvincula este equipo");
                            // An explicit `ok: false` in an otherwise good reply means the token
                            // was rejected, so the local link is dropped the same way
                            // `Desvincular` does it.
                            Ajustes.Borrar();
                            aj = new Ajustes();
                            ui.Post(delegate {
                                ActualizarEstado("Sin vincular");
                                Globo("Este equipo ya no está vinculado (se quitó desde el sistema). Para volver a recibir avisos, vincúlalo de nuevo.", ToolTipIcon.Warning);
                            }, null);
                        } else {
                            if (fallos > 0) Registro.Info("conexion recuperada");
                            fallos = 0;
                            ui.Post(delegate { ActualizarEstado("Conectado"); }, null);
                            object prox;
                            if (r.Objeto.TryGetValue("proximo_en", out prox)) {
                                // The server's suggested delay is clamped to 10–120 seconds: 5
                                // becomes 10, 300 becomes 120, and a value that cannot be
                                // converted leaves the 20-second default.
                                try { espera = Math.Max(10, Math.Min(120, Convert.ToInt32(prox, System.Globalization.CultureInfo.InvariantCulture))); } catch (Exception) { }
                            }
                            Procesar(r.Objeto);
                        }
                    }
                } catch (Exception e) {
                    Registro.Error("sondeo", e);
                    espera = 30;
                }
                // A single-pass run stops after one iteration and posts `ExitThread` to the UI
                // thread, which owns the message loop.
                if (op.UnaVez) { terminar = true; ui.Post(delegate { ExitThread(); }, null); break; }
                // The wait lasts `espera` seconds unless `Set` is called from linking or
                // `Terminar`.
                despertar.Reset();
                despertar.WaitOne(espera * 1000);
            }
        }

        /// <summary>
        /// Toma los avisos que llegaron, los muestra (o encola), confirma su recepción a
        /// la base y cierra aquí los que la base ya no trae.
        /// </summary>
        private void Procesar(Dictionary<string, object> cuerpo) {
            // The notice list may come back as either `object[]` or `ArrayList`, so both are
            // accepted. A missing or other-typed value is treated as an empty list.
            object[] lista = null;
            object raw;
            if (cuerpo.TryGetValue("avisos", out raw)) {
                lista = raw as object[];
                if (lista == null) { ArrayList al = raw as ArrayList; if (al != null) lista = al.ToArray(); }
            }
            if (lista == null) lista = new object[0];

            List<Aviso> nuevos = new List<Aviso>();
            // `actuales` holds every valid ID in this reply, including ones already shown, because
            // it defines which notices are still pending. `nuevos` holds only IDs not yet in
            // `vistos`, so each notice is handled once per link.
            HashSet<string> actuales = new HashSet<string>();
            foreach (object o in lista) {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) continue;
                Aviso a = Aviso.DesdeDiccionario(d);
                if (String.IsNullOrEmpty(a.Id)) continue;
                actuales.Add(a.Id);
                lock (vistos) {
                    if (vistos.Contains(a.Id)) continue;
                    vistos.Add(a.Id);
                }
                nuevos.Add(a);
            }

            // Los avisos que la base ya no trae se cierran solos aquí.
            if (!sinUi) ui.Post(delegate { CerrarConfirmados(actuales); }, null);

            if (nuevos.Count == 0) return;

            List<object> ids = new List<object>();
            foreach (Aviso a in nuevos) {
                // Each posted delegate gets its own local reference to the notice it must show.
                Aviso copia = a;
                if (sinUi) Registro.Info("AVISO " + (copia.Urgente ? "urgente " : "") + "de " + copia.De + ": " + copia.Mensaje + (copia.YaVisto ? " (ya visto)" : ""));
                else ui.Post(delegate { Mostrar(copia, true); }, null);
                // Only notices not already flagged as seen on the server are acknowledged as
                // received.
                if (!a.YaVisto) ids.Add(a.Id);
            }

            if (ids.Count > 0) {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["p_token"] = aj.Token;
                p["p_ids"] = ids;
                // This runs on the poll thread, so a slow reply delays only the next poll. A
                // failure is logged and not retried here.
                Servidor.Respuesta r = Servidor.Rpc("avisos_agente_recibido", p);
                if (!r.Ok) Registro.Info("no se pudo confirmar la recepcion: " + (r.Mensaje ?? r.Estado.ToString()));
            }

            // Immediately marks every new notice as read, including ones already flagged as seen.
            if (sinUi && op.AutoLeer) {
                // Modo de prueba sin ventana: se dan por leídos en seguida.
                List<object> todos = new List<object>();
                foreach (Aviso a in nuevos) todos.Add(a.Id);
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["p_token"] = aj.Token;
                p["p_ids"] = todos;
                Servidor.Rpc("avisos_agente_leido", p);
            }
        }

        // ------------------------------------------------------------------ ventanas

        private void CerrarConfirmados(HashSet<string> vigentes) {
            // Iterates a copy because `Cerrar` removes entries from `abiertas`. Passing false
            // closes the window without reporting it as read, and test windows are left open.
            foreach (VentanaAviso v in abiertas.ToArray()) {
                if (v.Datos.Id.StartsWith("prueba-")) continue;
                if (!vigentes.Contains(v.Datos.Id)) Cerrar(v, false);
            }
            // Los que todavía están en la cola y la base ya no confirma tampoco.
            if (cola.Count > 0) {
                // Rebuilds the queue through a temporary one, keeping arrival order and dropping
                // IDs the server no longer lists.
                Queue<Aviso> q = new Queue<Aviso>();
                while (cola.Count > 0) { Aviso a = cola.Dequeue(); if (vigentes.Contains(a.Id)) q.Enqueue(a); }
                while (q.Count > 0) cola.Enqueue(q.Dequeue());
            }
        }

        /// <summary>
        /// Only server notices not already in the history are inserted at the front, then the list
        /// is trimmed to 20 and saved. With three windows open a non-urgent notice waits in the
        /// queue, while an urgent one still opens as a fourth window.
        /// </summary>
        private void Mostrar(Aviso a, bool deLaBase) {
            if (deLaBase && !historial.Exists(delegate(Aviso h) { return h.Id == a.Id; })) {
                historial.Insert(0, a);
                while (historial.Count > 20) historial.RemoveAt(historial.Count - 1);
                GuardarHistorial();
            }
            if (abiertas.Count >= 3 && !a.Urgente) { cola.Enqueue(a); return; }
            Abrir(a, deLaBase);
        }

        private void Abrir(Aviso a, bool deLaBase) {
            // Notices older than 15 minutes open flagged as old. A non-urgent old notice still
            // plays its tone but is not spoken.
            bool viejo = a.MinutosDeEdad() > 15;
            VentanaAviso v = new VentanaAviso(a, viejo);
            // `deLaBase` decides whether confirming the window reports it as read.
            v.Confirmado += delegate { Cerrar(v, deLaBase); };
            v.Repetir += delegate { Hablar(a); };
            abiertas.Add(v);
            Reacomodar();
            v.Show();

            if (!a.YaVisto) {
                Tono.Sonar(a.Urgente);
                if (a.Urgente || !viejo) Hablar(a);
            }
            // The time stored in `Tag` marks the last alert and is what `RepetirUrgentes` compares
            // against.
            if (a.Urgente) v.Tag = DateTime.Now;
        }

        private void Hablar(Aviso a) {
            if (voz == null) return;
            // Any speech in progress is stopped first, so only one notice is spoken at a time.
            voz.Callar();
            voz.Decir(Voz.TextoDeVoz(a));
        }

        /// <summary>
        /// On each 6-second tick, at most one urgent window whose last alert was 60 or more seconds
        /// ago sounds again. If two are due, the second repeats on the next tick, about 6 seconds
        /// later.
        /// </summary>
        private void RepetirUrgentes() {
            foreach (VentanaAviso v in abiertas) {
                if (!v.Datos.Urgente || !(v.Tag is DateTime)) continue;
                if ((DateTime.Now - (DateTime)v.Tag).TotalSeconds < 60) continue;
                v.Tag = DateTime.Now;
                Tono.Sonar(true);
                Hablar(v.Datos);
                break; // uno por vuelta
            }
        }

        private void Cerrar(VentanaAviso v, bool deLaBase) {
            // The guard makes repeat calls harmless, for example when a user confirmation and a
            // server-driven close hit the same window.
            if (!abiertas.Contains(v)) return;
            abiertas.Remove(v);
            try { v.Close(); } catch (Exception) { }
            if (deLaBase && !v.Datos.Id.StartsWith("prueba-")) {
                // The token and ID are copied on the UI thread, so the report uses the values
                // current at close time even if the settings change meanwhile.
                string tok = aj.Token; string id = v.Datos.Id;
                ThreadPool.QueueUserWorkItem(delegate {
                    Dictionary<string, object> p = new Dictionary<string, object>();
                    p["p_token"] = tok;
                    p["p_ids"] = new List<object>(new object[] { id });
                    Servidor.Respuesta r = Servidor.Rpc("avisos_agente_leido", p);
                    if (!r.Ok) Registro.Info("no se pudo confirmar la lectura: " + (r.Mensaje ?? r.Estado.ToString()));
                });
            }
            // Speech stops once no window is left.
            if (abiertas.Count == 0 && voz != null) voz.Callar();
            // One queued notice fills the freed slot. It is opened as a server notice, so reading
            // it is reported.
            if (cola.Count > 0 && abiertas.Count < 3) Abrir(cola.Dequeue(), true);
            Reacomodar();
        }

        /// <summary>
        /// Lays windows out newest first: index 0 and y=0 go to the last entry, and each older
        /// window is offset by the heights above it plus 10. With heights 120 and 100, the newest
        /// sits at y=0 and the next at y=130.
        /// </summary>
        private void Reacomodar() {
            int y = 0;
            for (int i = abiertas.Count - 1; i >= 0; i--) {
                abiertas[i].Posicionar(abiertas.Count - 1 - i, y);
                y += abiertas[i].Height + 10;
            }
        }

        // ------------------------------------------------------------------ historial

        private string RutaHistorial { get { return Path.Combine(Ajustes.Carpeta, "avisos.json"); } }

        /// <summary>
        /// A missing file, a top-level value that is not an array, or entries that are not objects
        /// are skipped. Other errors are logged and leave the history partly or fully empty.
        /// </summary>
        private void CargarHistorial() {
            try {
                if (!File.Exists(RutaHistorial)) return;
                JavaScriptSerializer j = new JavaScriptSerializer();
                object[] arr = j.DeserializeObject(File.ReadAllText(RutaHistorial, Encoding.UTF8)) as object[];
                if (arr == null) return;
                foreach (object o in arr) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d != null) historial.Add(Aviso.DesdeDiccionario(d));
                }
            } catch (Exception e) { Registro.Error("historial", e); }
        }

        private void GuardarHistorial() {
            try {
                List<object> lista = new List<object>();
                foreach (Aviso a in historial) lista.Add(a.ADiccionario());
                // The folder is created first so the write does not fail on a first run.
                Directory.CreateDirectory(Ajustes.Carpeta);
                File.WriteAllText(RutaHistorial, new JavaScriptSerializer().Serialize(lista), Encoding.UTF8);
            } catch (Exception e) { Registro.Error("guardar historial", e); }
        }
    }
}
