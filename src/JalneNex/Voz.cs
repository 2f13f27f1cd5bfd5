/*
 * Makes a notice audible. Voz speaks text with the first enabled Spanish voice it finds, and Tono
 * synthesizes a short beep as an in-memory WAV.
 */
using System;
using System.IO;
using System.Media;
using System.Speech.Synthesis;
using System.Text;

namespace JalneNex {
    /// <summary>Lee los avisos en voz alta con una voz en español instalada en el equipo.</summary>
    sealed class Voz : IDisposable {
        private readonly SpeechSynthesizer sintetizador = new SpeechSynthesizer();
        public readonly bool Disponible;
        public readonly string Nombre;

        public Voz() {
            foreach (InstalledVoice v in sintetizador.GetInstalledVoices()) {
                // Only the two-letter language code is compared, so any regional Spanish voice
                // qualifies.
                if (!v.Enabled || v.VoiceInfo.Culture.TwoLetterISOLanguageName != "es") continue;
                Nombre = v.VoiceInfo.Name;
                sintetizador.SelectVoice(Nombre);
                Disponible = true;
                break;
            }
        }

        public static string TextoDeVoz(Aviso a) {
            return (a.Urgente ? "Aviso urgente de " : "Aviso de ") + a.De + ". " + a.Mensaje;
        }

        public void Decir(string texto) {
            // Without a Spanish voice this does nothing, so callers need not check first.
            if (Disponible) sintetizador.SpeakAsync(texto);
        }

        public void Callar() { sintetizador.SpeakAsyncCancelAll(); }

        /// <summary>
        /// Speaks synchronously so the file is finished before output returns to the default
        /// device.
        /// </summary>
        public void AArchivo(string ruta, string texto) {
            sintetizador.SetOutputToWaveFile(ruta);
            sintetizador.Speak(texto);
            sintetizador.SetOutputToDefaultAudioDevice();
        }

        public void Dispose() { sintetizador.Dispose(); }
    }

    /// <summary>Un tono corto hecho aquí mismo; el urgente insiste más.</summary>
    static class Tono {
        private static SoundPlayer reproductor;

        public static void Sonar(bool urgente) {
            try {
                if (reproductor != null) reproductor.Stop();
                // Zeros are silent gaps, so the urgent pattern gives four beeps and the normal one
                // two rising tones.
                reproductor = new SoundPlayer(Onda(urgente ? new int[] { 988, 0, 988, 0, 988, 0, 988 } : new int[] { 784, 1047 }));
                reproductor.Play(); // nunca PlaySync: se cuelga donde no hay tarjeta de sonido
            } catch (Exception e) { Registro.Error("tono", e); }
        }

        /// <summary>WAV de 16 bits, mono, 22050 Hz: 150 ms por nota (0 = silencio).</summary>
        private static MemoryStream Onda(int[] notas) {
            // n is samples per note: 22050 × 15 / 100 = 3307 with integer division, about 150 ms.
            const int hz = 22050, n = hz * 15 / 100;
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            // Two bytes per sample; the RIFF size adds the 36 header bytes that follow it.
            int datos = notas.Length * n * 2;
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + datos);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(hz); w.Write(hz * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(datos);
            foreach (int f in notas)
                for (int i = 0; i < n; i++)
                    w.Write((short)(Math.Sin(2 * Math.PI * f * i / hz) * 9000 * (n - i) / n));
            // Rewound so the player reads from the start.
            m.Position = 0;
            return m;
        }
    }
}
