/*
 * Installs replacement archive files into a folder tree that holds five numbered episodes, using
 * data embedded in the executable. Program.Load reads a JSON manifest and a zip resource into
 * Entry records and a map from episode number to bytes. InstallerForm passes them, with the chosen
 * folder, to Engine.Install on a worker thread and appends its progress lines to a log box through
 * BeginInvoke. Install checks every entry before writing anything, stages all new files next to
 * their targets, then swaps them in one by one; on any failure it undoes the swaps already
 * applied, using a timestamped backup folder. A --preview argument renders the form to a PNG, and
 * --self-test hands a folder to a separate test routine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// One manifest record, filled by JavaScriptSerializer from JSON keys that match these field names;
/// episodio keys the payload map and must be unique across the five entries.
/// </summary>
public class Entry {
    public int episodio;
    public string cartella, file, sha256, originale, originale_sha256;
}

/// <summary>
/// One episode's install step, built during validation. Stage is a temporary file in the target's
/// folder, Backup is where the old target goes, Existed records whether a target was already there,
/// and Applied is set once the swap is done so rollback knows which targets to undo.
/// </summary>
public class Plan {
    public Entry E;
    public string Target, Backup, Stage;
    public byte[] Bytes;
    public bool Existed, Applied;
}

public static class Engine {
    /// <summary>
    /// Returns SHA-256 as uppercase hex with no separators; comparisons against manifest hashes go
    /// through Equal, so the manifest's letter case does not matter.
    /// </summary>
    public static string Hash(byte[] b) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "");
    }
    /// <summary>
    /// Hashes from a stream, so a large archive is never loaded whole into memory.
    /// </summary>
    public static string FileHash(string p) {
        using (var stream = File.OpenRead(p))
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
    static bool Equal(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Walks from path up to the drive root and throws if the path or any ancestor is a reparse
    /// point (junction or symbolic link), so writes cannot be redirected outside the checked tree.
    /// </summary>
    static void SafeDirectory(string path) {
        for (var d = new DirectoryInfo(path); d != null; d = d.Parent)
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Pasta vinculada não aceita: "+d.FullName);
    }
    /// <summary>
    /// Depth-limited search whose caller only needs to know whether there are zero, one or several
    /// matches. Depth 4 from root covers root and four levels below it. Reparse-point folders are
    /// skipped, as are folders starting with either backup prefix (Install creates one of them), so
    /// a backed-up copy is not counted. Folders that deny access are ignored.
    /// </summary>
    static void Find(string dir, string name, int depth, List<string> hits) {
        // Stops as soon as two hits exist, which is enough to reject the match as ambiguous.
        if (hits.Count > 1) return;
        foreach (var f in Directory.GetFiles(dir, name)) hits.Add(f);
        if (depth == 0) return;
        foreach (var d in Directory.GetDirectories(dir)) {
            if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
            if (!Path.GetFileName(d).StartsWith("Backup-Traduzioni-MIS") && !Path.GetFileName(d).StartsWith("Backup-Patch-IT")) {
                try { Find(d, name, depth-1, hits); } catch(UnauthorizedAccessException) {}
                if (hits.Count > 1) break;
            }
        }
    }
    /// <summary>
    /// Returns the success text or throws an IOException whose message the form shows to the user.
    /// failAt is the apply-loop index at which an error is thrown on purpose to exercise rollback;
    /// -1 never triggers it. log runs on Install's own thread.
    /// </summary>
    public static string Install(string root, Entry[] entries, Dictionary<int, byte[]> payload, Action<string> log, int failAt) {
        // A trailing separator makes the later StartsWith containment test match whole folder
        // names: root C:\Games\ is not a prefix of C:\GamesOld\.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if (!Directory.Exists(root)) throw new IOException("A pasta selecionada não existe.");
        // Requires exactly five entries with five distinct episode numbers, so no two plans share
        // a payload key.
        if (entries.Length != 5 || entries.Select(x=>x.episodio).Distinct().Count() != 5) throw new IOException("Pacote incompleto.");
        SafeDirectory(root);
        var plans = new List<Plan>();
        // A timestamp plus eight hex characters of a GUID keeps two runs in the same second from
        // sharing a folder; the folder is created only when an existing target is replaced.
        var backup = Path.Combine(root, "Backup-Traduzioni-MIS", DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
        foreach (var e in entries) {
            // Both file names are pinned, so manifest values cannot choose arbitrary file names;
            // the original archive's name is built from the episode number.
            if (e.file != "0_MIS_italiano_beta.ttarch" || e.originale != "1_MonkeyIsland"+e.episodio+"_pc_data.ttarch") throw new IOException("Nome de arquivo inesperado.");
            var hits = new List<string>();
            var expected = Path.Combine(root, e.cartella, "Pack", e.originale);
            // Tries the expected layout first, and searches recursively only when that file is
            // absent; either way exactly one match must result.
            if (File.Exists(expected)) hits.Add(expected); else Find(root, e.originale, 4, hits);
            if (hits.Count != 1) throw new IOException("Episódio "+e.episodio+": "+(hits.Count==0?"não encontrado":"mais de uma cópia encontrada; selecione uma pasta mais específica")+".");
            var dir = Path.GetDirectoryName(Path.GetFullPath(hits[0]));
            SafeDirectory(dir);
            // dir comes from GetFullPath, so any relative parts in cartella are resolved before
            // this prefix test.
            if (!dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Caminho fora da pasta selecionada.");
            // The original archive is only hashed, never written; a mismatch stops the run before
            // any file changes.
            if (!Equal(FileHash(hits[0]), e.originale_sha256)) throw new IOException("Episódio "+e.episodio+": versão incompatível; nenhum arquivo foi alterado.");
            if (!payload.ContainsKey(e.episodio) || !Equal(Hash(payload[e.episodio]), e.sha256)) throw new IOException("Dados da tradução corrompidos: "+e.episodio);
            var target = Path.Combine(dir, e.file);
            // Refuses an existing target that is itself a reparse point.
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("Arquivo de tradução vinculado não aceito.");
            // Existed is sampled at this point. Stage gets a random name in the target's own
            // folder, so the later Replace or Move stays on one volume.
            plans.Add(new Plan{ E=e, Target=target, Bytes=payload[e.episodio], Existed=File.Exists(target),
                Backup=Path.Combine(backup, e.episodio.ToString(), e.file),
                Stage=Path.Combine(dir, ".MIS-"+Guid.NewGuid().ToString("N")+".tmp")});
            log("Episódio verificado: "+e.episodio+" — "+e.cartella);
        }
        try {
            foreach (var p in plans) {
                // CreateNew fails if the name already exists, so no stray file is overwritten.
                // Writing and re-hashing every stage first means a full disk or a bad write shows
                // up before any target is touched.
                using (var f = new FileStream(p.Stage, FileMode.CreateNew, FileAccess.Write)) f.Write(p.Bytes, 0, p.Bytes.Length);
                if (!Equal(FileHash(p.Stage), p.E.sha256)) throw new IOException("Falha ao verificar a cópia temporária.");
            }
            for (int i = 0; i < plans.Count; i++) {
                var p = plans[i];
                if (i == failAt) throw new IOException("Erro simulado para testar a restauração.");
                // An existing target is moved to its Backup path while the staged file takes its
                // place; a new target is simply moved in.
                if (p.Existed) { Directory.CreateDirectory(Path.GetDirectoryName(p.Backup)); File.Replace(p.Stage, p.Target, p.Backup); }
                else File.Move(p.Stage, p.Target);
                // Applied is set before the final hash check, so a target that fails verification
                // is still undone.
                p.Applied = true;
                if (!Equal(FileHash(p.Target), p.E.sha256)) throw new IOException("Falha na verificação final.");
                log("Episódio atualizado: "+p.E.episodio);
            }
        } catch(Exception ex) {
            // Undoes applied plans in reverse order: a replaced target is copied back from Backup,
            // keeping the backup file, and a new one is deleted. Errors are collected rather than
            // thrown, so every plan gets a try. Example: failAt 2 applies plans 0 and 1, throws at
            // 2, and both are rolled back.
            var failures = new List<string>();
            foreach (var p in plans.AsEnumerable().Reverse()) if (p.Applied) try {
                if (p.Existed) File.Copy(p.Backup, p.Target, true); else File.Delete(p.Target);
            } catch(Exception e) { failures.Add(p.Target+": "+e.Message); }
            // Keeps the original exception as InnerException; if any restore failed, the message
            // points to the backup folder.
            throw new IOException(ex.Message+"\r\n"+(failures.Count==0?"Operação cancelada: estado anterior restaurado.":"Conclua a restauração usando os backups em "+backup+"\r\n"+string.Join("\r\n",failures)), ex);
        } finally {
            // Runs on success and on failure; it removes any staged file not consumed by a swap
            // and ignores delete errors.
            foreach (var p in plans) if (File.Exists(p.Stage)) try { File.Delete(p.Stage); } catch {}
        }
        // The backup folder exists only if some target existed. The list maps each backup file to
        // its target, and failing to write it does not fail the install.
        var changed = plans.Any(x=>x.Existed);
        if (changed) try { File.WriteAllLines(Path.Combine(backup,"RESTAURACAO.txt"), plans.Where(x=>x.Existed).Select(x=>x.Backup+" -> "+x.Target)); } catch {}
        return "Tradução para português do Brasil instalada nos cinco episódios.\r\nOs arquivos originais do jogo foram preservados."+(changed?"\r\nBackup da tradução anterior: "+backup:"");
    }
}

public class InstallerForm : Form {
    /// <summary>
    /// True while Run is working; OnFormClosing checks it to keep the window open during an
    /// install.
    /// </summary>
    bool busy;
    TextBox path = new TextBox(), output = new TextBox();
    Button browse = new Button(), install = new Button();

    public InstallerForm() {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "Tales of Monkey Island — Tradução para português do Brasil";
        ClientSize = new System.Drawing.Size(860, 800);
        MinimumSize = new System.Drawing.Size(800, 780);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new System.Drawing.Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        var root = new TableLayoutPanel{Dock=DockStyle.Fill, ColumnCount=1, RowCount=9, Padding=new Padding(20)};
        // Nine rows of fixed height, except the log row (the 0 in the list), which takes all
        // remaining space.
        foreach (var h in new[]{74,56,146,40,52,160,22,0,30}) root.RowStyles.Add(h==0? new RowStyle(SizeType.Percent,100) : new RowStyle(SizeType.Absolute,h));
        var top = new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
        var icon = new PictureBox{SizeMode=PictureBoxSizeMode.Zoom,Size=new System.Drawing.Size(64,64),Margin=new Padding(0,6,16,0)};
        // Copies into a new Bitmap so the image no longer depends on the stream, which is disposed
        // right after.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("patch-icon.png"))
        using (var image = Image.FromStream(stream)) icon.Image = new System.Drawing.Bitmap(image);
        var logo = new PictureBox{SizeMode=PictureBoxSizeMode.Zoom,Size=new System.Drawing.Size(260,76)};
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
        using (var logoImage = Image.FromStream(stream)) logo.Image = new System.Drawing.Bitmap(logoImage);
        top.Controls.AddRange(new Control[]{icon, logo});
        root.Controls.Add(top,0,0);
        root.Controls.Add(new Label{Text="Tales of Monkey Island — Português do Brasil\r\nTradução não oficial de fãs · Cinco episódios",Dock=DockStyle.Fill,Font=new System.Drawing.Font("Segoe UI",11,System.Drawing.FontStyle.Bold)},0,1);
        root.Controls.Add(new Label{Text="Uma nova tripulação de palavras para a aventura de Guybrush!\r\nTradução e revisão dos textos: Porto Pirata Traduções.\r\nSelecione a pasta dos cinco episódios. As traduções anteriores terão uma cópia de segurança antes da substituição. Os arquivos originais serão preservados.",Dock=DockStyle.Fill},0,2);
        var folder=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1}; folder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); folder.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,165));
        // Prefills the path only if that folder exists.
        path.Dock=DockStyle.Fill; path.AccessibleName="Pasta dos jogos"; path.Text = Directory.Exists(@"D:\Tales of Monkey Island") ? @"D:\Tales of Monkey Island" : "";
        browse.Text="Procurar…";browse.Dock=DockStyle.Fill;browse.Click+=delegate{using(var d=new FolderBrowserDialog{Description="Pasta que contém os cinco episódios",SelectedPath=path.Text,ShowNewFolderButton=false}){if(d.ShowDialog(this)==DialogResult.OK)path.Text=d.SelectedPath;}};
        folder.Controls.Add(path,0,0);folder.Controls.Add(browse,1,0);root.Controls.Add(folder,0,3);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
        install.Text="Instalar / atualizar";install.Size=new System.Drawing.Size(210,46);install.Click+=Run;
        var close=new Button{Text="Fechar",Size=new System.Drawing.Size(145,46)};close.Click+=delegate{Close();};
        actions.Controls.AddRange(new Control[]{install,close});root.Controls.Add(actions,0,4);
        var warning=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Font=new System.Drawing.Font("Segoe UI",9),BackColor=SystemColors.ControlLightLight,Text = "AVISO IMPORTANTE\r\nProjeto não oficial de fãs, sem vínculo nem aprovação da Telltale Games ou da Lucasfilm. As marcas e os conteúdos originais pertencem aos respectivos titulares. Tradução gratuita, no estado em que se encontra, sem garantia de compatibilidade ou ausência de erros. Faça uma cópia dos jogos salvos antes de instalar. Esta versão foi verificada nos arquivos; não passou por um teste completo dentro do jogo."};
        root.Controls.Add(warning,0,5);
        root.Controls.Add(new Label{Text="Registro de instalação",Dock=DockStyle.Fill},0,6);
        output.Dock=DockStyle.Fill;output.Multiline=true;output.ReadOnly=true;output.ScrollBars=ScrollBars.Vertical;root.Controls.Add(output,0,7);
        var link=new LinkLabel{Text="Porto Pirata Traduções · www.portopirata.example",AutoSize=true,Anchor=AnchorStyles.Left};
        link.LinkClicked+=delegate{try{Process.Start(new ProcessStartInfo("https://www.portopirata.example/"){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(this,"Não foi possível abrir o site.\r\n"+ex.Message);}};
        root.Controls.Add(link,0,8);
        Controls.Add(root);
    }
    protected override void OnFormClosing(FormClosingEventArgs e){if(busy)e.Cancel=true;base.OnFormClosing(e);}
    /// <summary>
    /// Disables the inputs, refuses to run while a process with a fixed name prefix is running,
    /// loads the embedded data, then awaits Install on the thread pool. Log lines are marshaled to
    /// the UI thread with BeginInvoke. The finally block re-enables the controls on every outcome.
    /// </summary>
    async void Run(object sender, EventArgs args) {
        busy=true; install.Enabled=browse.Enabled=path.Enabled=false; output.Clear();
        // Read on the UI thread before the worker starts, so the worker never touches the TextBox.
        var selected=path.Text;
        try{
            foreach(var process in Process.GetProcesses()) using(process) if(process.ProcessName.StartsWith("MonkeyIsland10",StringComparison.OrdinalIgnoreCase)) throw new IOException("Feche os jogos antes de atualizar a tradução.");
            var data=Program.Load();
            var message=await Task.Run(()=>Engine.Install(selected,data.Item1,data.Item2,s=>BeginInvoke(new Action(()=>output.AppendText(s+"\r\n"))),-1));
            output.AppendText(message);MessageBox.Show(this,message,"Concluído",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }catch(Exception ex){output.AppendText(ex.Message);MessageBox.Show(this,ex.Message,"Instalação não concluída",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        finally{busy=false; install.Enabled=browse.Enabled=path.Enabled=true;}
    }
}

public static class Program {
    /// <summary>
    /// Reads the manifest, then for each entry reads the zip entry named by its episode number plus
    /// ".ttarch". A missing zip entry makes GetEntry return null, so Open throws; a repeated
    /// episode number makes Dictionary.Add throw.
    /// </summary>
    public static Tuple<Entry[],Dictionary<int,byte[]>> Load() {
        var assembly=Assembly.GetExecutingAssembly();
        Entry[] entries;
        using(var reader=new StreamReader(assembly.GetManifestResourceStream("manifest.json"))) entries=new JavaScriptSerializer().Deserialize<Entry[]>(reader.ReadToEnd());
        var data=new Dictionary<int,byte[]>();
        using(var resource=assembly.GetManifestResourceStream("payload.zip"))
        using(var archive=new ZipArchive(resource,ZipArchiveMode.Read))
        foreach(var entry in entries) using(var stream=archive.GetEntry(entry.episodio+".ttarch").Open())
        using(var memory=new MemoryStream()){ stream.CopyTo(memory); data.Add(entry.episodio,memory.ToArray());}
        return Tuple.Create(entries,data);
    }
    /// <summary>
    /// With --self-test and a folder, returns 0 on success; otherwise it writes the exception text
    /// to ERRORE.txt in that folder and returns 1, all before visual styles are set up.
    /// </summary>
    [STAThread] public static int Main(string[] args) {
        if(args.Length==2 && args[0]=="--self-test"){
            try{SelfTest.Run(args[1]);return 0;}catch(Exception e){File.WriteAllText(Path.Combine(args[1],"ERRORE.txt"),e.ToString());return 1;}
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if(args.Length==2 && args[0]=="--preview"){
            using(var form=new InstallerForm()){
                // Shows the form invisibly and pumps events so its handles and layout exist before
                // DrawToBitmap captures it to the PNG path in args[1].
                form.Opacity=0; form.ShowInTaskbar=false; form.Show(); Application.DoEvents(); form.PerformLayout();
                using(var bitmap=new Bitmap(form.Width,form.Height)){ form.DrawToBitmap(bitmap,new System.Drawing.Rectangle(0,0,form.Width,form.Height)); bitmap.Save(args[1],System.Drawing.Imaging.ImageFormat.Png);}
            }
            return 0;
        }
        Application.Run(new InstallerForm()); return 0;
    }
}
