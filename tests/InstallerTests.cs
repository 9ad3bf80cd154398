/*
 * Tests the installer end to end by copying stub game folders into fresh temporary directories,
 * then driving both the command-line entry point and the install engine directly. Install loads
 * the bundled episode list and payloads and runs the engine with a progress callback that ignores
 * its input. The tests check self-test and preview output, and that a first install writes each
 * episode while keeping the original pack files. They also check that a repeat install backs up
 * the earlier translation, and the errors for missing or duplicated games and for a renamed
 * folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

public class InstallerTests {
    /// <summary>
    /// Climbs four levels from the test output directory to reach stubs/games, so this depends on
    /// the build output layout.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/games"));
    static string Temp() { var d = Path.Combine(Path.GetTempPath(), "mis-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    static string CopyStubs(string to) {
        foreach (var f in Directory.GetFiles(Stubs, "*", SearchOption.AllDirectories)) {
            // Substring(Stubs.Length+1) drops the stub root and its separator, keeping the
            // relative path so the same tree is rebuilt under the target.
            var t = Path.Combine(to, f.Substring(Stubs.Length+1)); Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(f, t);
        }
        return to;
    }
    /// <summary>
    /// Item1 is the episode list and Item2 maps each episode to its file bytes; -1 is passed
    /// through unchanged.
    /// </summary>
    static string Install(string root) { var data = Program.Load(); return Engine.Install(root, data.Item1, data.Item2, s=>{}, -1); }

    [Fact] public void SelfTestPassesAndWritesEsito() {
        var dir = Temp();
        Assert.Equal(0, Program.Main(new[]{"--self-test", dir}));
        Assert.True(File.Exists(Path.Combine(dir, "ESITO.txt")));
    }

    [Fact] public void InstallWritesEachEpisodeAndKeepsTheEarlierOneInABackup() {
        var root = CopyStubs(Temp()); var data = Program.Load();
        Assert.DoesNotContain("Backup", Install(root));
        foreach (var e in data.Item1) {
            var pack = Path.Combine(root, e.cartella, "Pack");
            Assert.Equal(data.Item2[e.episodio], File.ReadAllBytes(Path.Combine(pack, e.file)));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs, e.cartella, "Pack", e.originale)), File.ReadAllBytes(Path.Combine(pack, e.originale)));
        }
        // The second install on the same root finds the first install's files, so it reports a
        // backup; the 5 backups must each match one of the bundled payloads.
        Assert.Contains("Backup da tradução anterior", Install(root));
        var backups = Directory.GetFiles(Path.Combine(root, "Backup-Traduzioni-MIS"), "*.ttarch", SearchOption.AllDirectories);
        Assert.Equal(5, backups.Length);
        Assert.All(backups, b => Assert.Contains(File.ReadAllBytes(b), data.Item2.Values));
    }

    [Fact] public void PreviewWritesAPngOfTheWindow() {
        var png = Path.Combine(Temp(), "preview.png");
        Assert.Equal(0, Program.Main(new[]{"--preview", png}));
        using (var form = new InstallerForm()) using (var image = Image.FromFile(png)) Assert.Equal(form.Size, image.Size);
    }

    [Fact] public void InstallRefusesWhatItCannotFindAndSearchesBelowOtherFolders() {
        var missing = Path.Combine(Temp(), "nada");
        Assert.Equal("A pasta selecionada não existe.", Assert.Throws<IOException>(() => Install(missing)).Message);
        var root = CopyStubs(Temp());
        File.Delete(Directory.GetFiles(root, "1_MonkeyIsland103_pc_data.ttarch", SearchOption.AllDirectories).Single());
        Assert.Equal("Episódio 103: não encontrado.", Assert.Throws<IOException>(() => Install(root)).Message);
        // Two full copies under Steam and GOG make episode 101 ambiguous, and the failure must
        // come before any writing, so no translation file appears anywhere.
        var twice = Temp(); CopyStubs(Path.Combine(twice, "Steam")); CopyStubs(Path.Combine(twice, "GOG"));
        Assert.Contains("Episódio 101: mais de uma cópia encontrada", Assert.Throws<IOException>(() => Install(twice)).Message);
        Assert.Empty(Directory.GetFiles(twice, "0_MIS_italiano_beta.ttarch", SearchOption.AllDirectories));
        var moved = CopyStubs(Temp());
        // Renaming the episode folder checks that the pack is found by file name below any folder,
        // not by the folder's name.
        Directory.Move(Path.Combine(moved, "Lair of the Leviathan"), Path.Combine(moved, "Episódio 3"));
        Install(moved);
        Assert.True(File.Exists(Path.Combine(moved, "Episódio 3", "Pack", "0_MIS_italiano_beta.ttarch")));
    }
}
