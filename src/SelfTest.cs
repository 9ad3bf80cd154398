using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

public static class SelfTest {
  static void Assert(bool ok, string message){ if(!ok) throw new Exception(message); }
  /// <summary>
  /// Runs install scenarios on fake episode folders under dir and stops at the first failed check;
  /// the last Engine.Install argument is -1 where the run must succeed and 2 where it must throw
  /// IOException.
  /// </summary>
  public static void Run(string dir){
    Directory.CreateDirectory(dir);
    // Index i of paths matches entries[i] because both are filled in the same order; bytes is
    // keyed by episode number 101 to 105.
    var entries=new List<Entry>(); var bytes=new Dictionary<int,byte[]>(); var paths=new List<string>();
    for(int i=101;i<=105;i++){
      var e=new Entry{episodio=i,cartella="Episódio "+i,file="0_MIS_italiano_beta.ttarch",originale="1_MonkeyIsland"+i+"_pc_data.ttarch"};
      var originalBytes=Encoding.UTF8.GetBytes("originale di prova "+i); bytes[i]=Encoding.UTF8.GetBytes("patch di prova "+i);
      // Both hashes come from the test bytes, so each entry matches its fake original and patch.
      e.sha256=Engine.Hash(bytes[i]); e.originale_sha256=Engine.Hash(originalBytes); entries.Add(e);
      string p=Path.Combine(dir,e.cartella,"Pack"); Directory.CreateDirectory(p); File.WriteAllBytes(Path.Combine(p,e.originale),originalBytes); paths.Add(Path.Combine(p,e.file));
    }
    Action<string> log=s=>{};
    Engine.Install(dir,entries.ToArray(),bytes,log,-1);
    Assert(paths.All(File.Exists),"Prima installazione");
    // The stale contents are kept per path so the rollback check can compare them byte for byte.
    var previous=new Dictionary<string,byte[]>(); foreach(string p in paths){ previous[p]=Encoding.UTF8.GetBytes("vecchia patch "+p); File.WriteAllBytes(p,previous[p]); }
    bool updateRollback=false; try{ Engine.Install(dir,entries.ToArray(),bytes,log,2); }catch(IOException){ updateRollback=true; }
    Assert(updateRollback && paths.All(p=>File.ReadAllBytes(p).SequenceEqual(previous[p])),"Rollback delle sostituzioni");
    Engine.Install(dir,entries.ToArray(),bytes,log,-1);
    Assert(paths.All(p=>Engine.FileHash(p)==Engine.Hash(bytes[entries[paths.IndexOf(p)].episodio])),"Aggiornamento");
    Assert(Directory.GetFiles(Path.Combine(dir,"Backup-Traduzioni-MIS"),"*.ttarch",SearchOption.AllDirectories).Length==7,"Backup precedenti");
    // With the patches removed, the next failed run is a first installation, so its rollback must
    // leave no patch file behind.
    foreach(string p in paths) File.Delete(p);
    bool firstRollback=false; try{ Engine.Install(dir,entries.ToArray(),bytes,log,2); }catch(IOException){ firstRollback=true; }
    Assert(firstRollback && paths.All(p=>!File.Exists(p)),"Rollback prima installazione");
    // This payload's hash no longer equals the entry's sha256, so the install must be rejected
    // before it writes anything.
    bytes[101]=Encoding.UTF8.GetBytes("danneggiato");
    bool corrupt=false; try{ Engine.Install(dir,entries.ToArray(),bytes,log,-1); }catch(IOException){ corrupt=true; }
    Assert(corrupt && paths.All(p=>!File.Exists(p)),"Payload corrotto deve fermarsi prima di scrivere");
    bytes[101]=Encoding.UTF8.GetBytes("patch di prova 101");
    Engine.Install(dir,entries.ToArray(),bytes,log,-1);
    // Appending to the fifth entry's original (episode 105) changes its hash, so the install must
    // stop and leave every patch hash as recorded in before.
    string modified=Path.Combine(dir,entries[4].cartella,"Pack",entries[4].originale);
    File.AppendAllText(modified,"alterato");
    string[] before=paths.Select(Engine.FileHash).ToArray();
    bool mismatch=false; try{ Engine.Install(dir,entries.ToArray(),bytes,log,-1); }catch(IOException){ mismatch=true; }
    Assert(mismatch && paths.Select(Engine.FileHash).SequenceEqual(before),"Versione incompatibile deve fermarsi prima di scrivere");
    var real=Program.Load(); Assert(real.Item1.Length==5 && real.Item1.All(e=>Engine.Hash(real.Item2[e.episodio])==e.sha256),"Integridade dos arquivos incorporados");
    // This runs only when every check has passed, because Assert throws on the first failure.
    File.WriteAllText(Path.Combine(dir,"ESITO.txt"),"OK: instalação, substituição com backup, restauração da atualização e da primeira instalação, versão incompatível, dados corrompidos e integridade dos arquivos incorporados. Nenhum jogo foi iniciado.");
  }
}
