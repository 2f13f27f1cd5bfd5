/*
 * Builds the agent's windows: a borderless, always-on-top notice popup, a dialog that exchanges a
 * linking code for settings, and a list of recent notices. The popup only reports its Repetir and
 * Entendido buttons through events. The caller places popups with Posicionar, stacking them upward
 * from the bottom-right of the primary screen's working area by a pixel offset. Dibujar renders a
 * popup to a bitmap by drawing each child control separately.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalneNex {
    /// <summary>La ventanita de un aviso, abajo a la derecha, sobre las demás.</summary>
    sealed class VentanaAviso : Form {
        public readonly Aviso Datos;
        /// <summary>
        /// Raised by the button clicks with this window as sender; the buttons do nothing else, so
        /// closing the popup is left to subscribers.
        /// </summary>
        public event EventHandler Confirmado, Repetir;

        /// <summary>
        /// viejo switches the time line from the clock time of sending to the notice's age. Urgent
        /// notices get a prefix in the title and a different accent and background colour.
        /// </summary>
        public VentanaAviso(Aviso a, bool viejo) {
            Datos = a;
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(380, 180);
            Color tinta = a.Urgente ? Color.FromArgb(180, 30, 30) : Color.FromArgb(14, 101, 119);
            BackColor = a.Urgente ? Color.FromArgb(255, 236, 236) : Color.White;

            Panel barra = new Panel();
            barra.BackColor = tinta;
            barra.SetBounds(0, 0, 8, 180);
            Label titulo = Etiqueta((a.Urgente ? "URGENTE · " : "") + "Aviso de " + a.De, 12, new Font(Font.FontFamily, 12, FontStyle.Bold), 26);
            titulo.ForeColor = tinta;
            Label cuando = Etiqueta(viejo ? "Enviado hace " + Edad(a.MinutosDeEdad()) : "Enviado a las " + a.Creado.ToString("HH:mm"), 40, Font, 18);
            cuando.ForeColor = Color.Gray;
            Label texto = Etiqueta(a.Mensaje, 62, new Font(Font.FontFamily, 10.5f), 72);

            Button repetir = Boton("Repetir", 184);
            repetir.Click += delegate { if (Repetir != null) Repetir(this, EventArgs.Empty); };
            Button entendido = Boton("Entendido", 278);
            entendido.Click += delegate { if (Confirmado != null) Confirmado(this, EventArgs.Empty); };
            Controls.AddRange(new Control[] { barra, titulo, cuando, texto, repetir, entendido });
        }

        /// <summary>
        /// Truncates to the largest whole unit: 45.9 gives '45 min', 150 gives '2 h', 3000 gives '2
        /// días'.
        /// </summary>
        private static string Edad(double minutos) {
            if (minutos < 60) return (int)minutos + " min";
            if (minutos < 1440) return (int)(minutos / 60) + " h";
            return (int)(minutos / 1440) + " días";
        }

        private Label Etiqueta(string texto, int y, Font letra, int alto) {
            Label l = new Label();
            l.Text = texto;
            l.Font = letra;
            l.SetBounds(20, y, 350, alto);
            return l;
        }

        private Button Boton(string texto, int x) {
            Button b = new Button();
            b.Text = texto;
            b.SetBounds(x, 140, 88, 28);
            b.BackColor = SystemColors.Control;
            return b;
        }

        /// <summary>
        /// y lifts the popup above its lowest slot, keeping a 12-pixel margin from the right and
        /// bottom edges. For example, a 380-wide popup on a working area whose right edge is at
        /// 1920 gets Left 1528.
        /// </summary>
        public void Posicionar(int indice, int y) {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12 - y);
        }

        /// <summary>
        /// The form's own DrawToBitmap supplies the background. Each child is then captured into
        /// its own bitmap and pasted at its saved location.
        /// </summary>
        public Bitmap Dibujar() {
            Bitmap b = new Bitmap(Width, Height);
            DrawToBitmap(b, new Rectangle(Point.Empty, Size));
            // Mono no dibuja los controles de adentro y recorta cada uno a su Bounds: van uno por uno, desde 0,0.
            using (Graphics g = Graphics.FromImage(b))
                foreach (Control c in Controls)
                    using (Bitmap h = new Bitmap(c.Width, c.Height)) {
                        Point donde = c.Location;
                        c.Location = Point.Empty;
                        c.DrawToBitmap(h, new Rectangle(Point.Empty, c.Size));
                        // Restoring the location right after the capture leaves the layout as it
                        // was.
                        c.Location = donde;
                        g.DrawImage(h, donde);
                    }
            return b;
        }
    }

    /// <summary>Pide el código de vinculación que muestra Sistema Obralin.</summary>
    sealed class FormVincular : Form {
        /// <summary>
        /// Null until an attempt succeeds; meaningful only when the dialog ends with OK.
        /// </summary>
        public Ajustes Resultado;
        private readonly TextBox codigo = new TextBox();
        private readonly Label error = new Label();

        public FormVincular() {
            Text = "Vincular este equipo · JalneNex";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ClientSize = new Size(400, 180);

            Label ayuda = new Label();
            ayuda.Text = "Escribe el código de vinculación que te muestra Sistema Obralin. Los avisos de tu usuario llegarán a este equipo.";
            ayuda.SetBounds(12, 12, 376, 40);
            codigo.Font = new Font(Font.FontFamily, 14);
            codigo.SetBounds(12, 56, 376, 30);
            error.ForeColor = Color.FromArgb(180, 30, 30);
            error.SetBounds(12, 96, 376, 36);

            Button vincular = new Button();
            vincular.Text = "Vincular";
            vincular.SetBounds(212, 140, 84, 28);
            vincular.Click += delegate { Intentar(); };
            Button cancelar = new Button();
            cancelar.Text = "Cancelar";
            cancelar.SetBounds(304, 140, 84, 28);
            // Escape or this button closes with Cancel. Vincular has no DialogResult, so Enter or
            // a click keeps the dialog open until Intentar succeeds.
            cancelar.DialogResult = DialogResult.Cancel;
            AcceptButton = vincular;
            CancelButton = cancelar;
            Controls.AddRange(new Control[] { ayuda, codigo, error, vincular, cancelar });
        }

        private void Intentar() {
            // Keeps only ASCII letters and digits, so 'ab-12 3' becomes 'ab123'.
            string c = Regex.Replace(codigo.Text, "[^0-9A-Za-z]", "");
            if (c.Length == 0) { error.Text = "Escribe el código que te muestra Sistema Obralin."; return; }
            error.Text = "Vinculando…";
            // Repaints so the progress text appears before the server call blocks the UI thread.
            Refresh();
            string e;
            Ajustes a = Vinculacion.Vincular(c, Environment.MachineName, out e);
            // On failure the message from the out parameter is shown and the dialog stays open for
            // another try.
            if (a == null) { error.Text = e; return; }
            Resultado = a;
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>Los últimos avisos que llegaron, el más nuevo primero.</summary>
    sealed class FormUltimos : Form {
        public FormUltimos(List<Aviso> avisos) {
            Text = "Últimos avisos · JalneNex";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(620, 320);
            ListView lista = new ListView();
            lista.Dock = DockStyle.Fill;
            lista.View = View.Details;
            lista.FullRowSelect = true;
            lista.Columns.Add("Hora", 110);
            lista.Columns.Add("De", 80);
            lista.Columns.Add("Urgente", 60);
            lista.Columns.Add("Mensaje", 350);
            foreach (Aviso a in avisos)
                lista.Items.Add(new ListViewItem(new string[] { a.Creado.ToString("dd/MM HH:mm"), a.De, a.Urgente ? "Sí" : "", a.Mensaje }));
            // An empty list gets one placeholder row instead of staying blank.
            if (avisos.Count == 0) lista.Items.Add("Todavía no llegó ningún aviso.");
            Controls.Add(lista);
        }
    }
}
