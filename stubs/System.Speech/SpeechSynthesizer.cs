// Stand-in: no es el System.Speech de Windows (que Mono no tiene). Solo los tipos y miembros
// que usa JalneNex.Voz, hechos de verdad con espeak-ng (paquete de Debian): las voces
// instaladas salen de `espeak-ng --voices`, y cada lectura es un proceso de espeak-ng.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace System.Speech.Synthesis {
    public sealed class VoiceInfo {
        internal string Id;
        public string Name { get; internal set; }
        public CultureInfo Culture { get; internal set; }
    }

    public sealed class InstalledVoice {
        internal InstalledVoice(VoiceInfo v) { VoiceInfo = v; }
        public VoiceInfo VoiceInfo { get; private set; }
        public bool Enabled { get { return true; } }
    }

    /// <summary>Lo que devuelve SpeakAsync (aquí no se usa más que como firma).</summary>
    public class Prompt {
    }

    public sealed class SpeechSynthesizer : IDisposable {
        private VoiceInfo voz;
        private string archivo;
        private readonly List<Process> hablando = new List<Process>();

        private ReadOnlyCollection<InstalledVoice> instaladas;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() {
            if (instaladas != null) return instaladas; // SelectVoice las vuelve a pedir: espeak-ng se consulta una vez
            List<InstalledVoice> voces = new List<InstalledVoice>();
            Process p = Iniciar("--voices", null, true);
            string linea;
            p.StandardOutput.ReadLine(); // encabezado: Pty Language Age/Gender VoiceName File ...
            while ((linea = p.StandardOutput.ReadLine()) != null) {
                string[] c = linea.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (c.Length < 4) continue;
                VoiceInfo v = new VoiceInfo();
                v.Id = c[1];
                v.Name = c[3];
                try { v.Culture = new CultureInfo(c[1]); } catch (ArgumentException) { continue; }
                voces.Add(new InstalledVoice(v));
            }
            p.WaitForExit();
            return instaladas = voces.AsReadOnly();
        }

        public void SelectVoice(string name) {
            foreach (InstalledVoice v in GetInstalledVoices())
                if (v.VoiceInfo.Name == name) { voz = v.VoiceInfo; return; }
            throw new ArgumentException("No está instalada la voz " + name, "name");
        }

        public void SetOutputToWaveFile(string path) { archivo = path; }

        public void SetOutputToDefaultAudioDevice() { archivo = null; }

        public void Speak(string textToSpeak) { Hablar(textToSpeak).WaitForExit(); }

        public Prompt SpeakAsync(string textToSpeak) {
            lock (hablando) hablando.Add(Hablar(textToSpeak));
            return new Prompt();
        }

        public void SpeakAsyncCancelAll() {
            lock (hablando) {
                foreach (Process p in hablando)
                    try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
                hablando.Clear();
            }
        }

        public void Dispose() { SpeakAsyncCancelAll(); }

        private Process Hablar(string texto) {
            string args = "-b 1" + (voz != null ? " -v " + voz.Id : "") + (archivo != null ? " -w \"" + archivo + "\"" : "");
            return Iniciar(args, texto, false);
        }

        private static Process Iniciar(string args, string entrada, bool salida) {
            ProcessStartInfo i = new ProcessStartInfo("espeak-ng", args);
            i.UseShellExecute = false;
            i.RedirectStandardInput = entrada != null;
            i.RedirectStandardOutput = salida;
            Process p = Process.Start(i);
            if (entrada != null) {
                // El texto va por la entrada estándar, en UTF-8 (-b 1).
                byte[] b = Encoding.UTF8.GetBytes(entrada);
                p.StandardInput.BaseStream.Write(b, 0, b.Length);
                p.StandardInput.Close();
            }
            return p;
        }
    }
}
