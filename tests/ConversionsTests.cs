/*
 * Checks how a converter page keeps a file through a cv.keep message. The launcher writes the
 * decoded data under conversions, in a subfolder for the page's kind. It keeps sixty files per
 * kind by pushing out the oldest, and it answers cv.kept with ok false for data that is not base64
 * or for a name the page does not handle. Garder builds the JSON by plain concatenation, so names
 * and data must not contain quotes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SelviNex.Tests
{
    // Job 16 : les conversions gardées depuis les pages des convertisseurs.
    public class ConversionsTests
    {
        static string Garder(string nom, string donnees)
        {
            return "{\"type\":\"cv.keep\",\"id\":\"" + nom + "\",\"name\":\"" + nom + "\",\"data\":\"" + donnees + "\"}";
        }

        [Fact]
        public void Garder_LesSoixantePlusRecentes()
        {
            Lanceur.Vider();
            string textures = Path.Combine(Lanceur.Donnees, "conversions", "texture");
            Directory.CreateDirectory(textures);
            for (int i = 0; i < 60; i++)
            {
                string f = Path.Combine(textures, "t" + i + ".png");
                File.WriteAllText(f, "x");
                // The times run upward from one hour ago, so t0 is the oldest file and the one the
                // new file must push out to stay at sixty.
                File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddHours(-1).AddMinutes(i));
            }
            using (var l = new Lanceur(false))
            {
                l.Jouer("go https://galrotorstudio.fr/en/app/texture-converter");
                l.Attendre(x => x.EndsWith("/en/app/texture-converter ok"));
                string png = Convert.ToBase64String(new byte[] { 137, 80, 78, 71 });
                Assert.True((bool)l.Reponse(Garder("neuve.png", png), "cv.kept")["ok"]);
                // The file is written with the exact decoded bytes.
                Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(textures, "neuve.png")));
                Assert.Equal(60, Directory.GetFiles(textures).Length);
                Assert.False(File.Exists(Path.Combine(textures, "t0.png")));

                Assert.False((bool)l.Reponse(Garder("mauvaise.png", "pas du base64!"), "cv.kept")["ok"]);
                // The data is valid here, but a .txt name on the texture page is refused anyway.
                Assert.False((bool)l.Reponse(Garder("notes.txt", png), "cv.kept")["ok"]);

                l.Jouer("go https://galrotorstudio.fr/fr/app/audio-converter");
                l.Attendre(x => x.EndsWith("/fr/app/audio-converter ok"));
                // The same data on the audio page lands in the audio subfolder, so the kind
                // follows the page that sent it.
                Assert.True((bool)l.Reponse(Garder("son.wav", png), "cv.kept")["ok"]);
                Assert.True(File.Exists(Path.Combine(Lanceur.Donnees, "conversions", "audio", "son.wav")));
            }
        }
    }
}
