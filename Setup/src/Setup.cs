/*
 * Installs, repairs or removes one embedded program for the current user, together with a shortcut
 * that points to it. Main sets the static Folder and Shortcut paths and then calls Change. Change
 * first reads and hash-checks the embedded bytes, then refuses to go on if the folder is a reparse
 * point, the existing program differs, or the shortcut targets something else. Only after all
 * checks pass does it delete or write files. Exit code is 0 on success or cancel, 1 on any
 * exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
internal class Setup{const string Title="Forjados Performance 2.2.2";static string Folder,Shortcut;
 static string Hash(byte[] data){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(data)).Replace("-","");}
 static string Target{get{return Path.Combine(Folder,"ForjadosPerformance.exe");}}
 /// <summary>
 /// Any mismatch throws before a file is touched; a missing resource leaves s null, so CopyTo
 /// throws and Main returns 1.
 /// </summary>
 static byte[] Data(){using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Performance"))using(var m=new MemoryStream()){s.CopyTo(m);var data=m.ToArray();if(Hash(data)!="A2D11F28B796E5C0A7415F267113B27A9E0A6A2102D69E461108ABA5B39DD19C")throw new IOException("Falha na verificação do aplicativo.");return data;}}
 // Where the runtime has no COM activation (Mono), the WScript.Shell stand-in built in stubs/ serves.
 static Type Shell(){try{return Type.GetTypeFromProgID("WScript.Shell");}catch(NotImplementedException){return Type.GetType("WScript.Shell",true);}}
 static void Change(bool remove)
 {var data=Data();
  if(Directory.Exists(Folder)&&(File.GetAttributes(Folder)&FileAttributes.ReparsePoint)!=0)throw new IOException("Pasta redirecionada.");
  // An identical existing copy passes, so a repair keeps it as is.
  if(File.Exists(Target)&&Hash(File.ReadAllBytes(Target))!=Hash(data))throw new IOException("O arquivo existente é diferente e foi preservado.");
  // CreateShortcut loads an existing .lnk, so TargetPath below reflects the file already on disk.
  dynamic shell=Activator.CreateInstance(Shell());dynamic link=shell.CreateShortcut(Shortcut);
  if(File.Exists(Shortcut)&&!string.Equals((string)link.TargetPath,Target,StringComparison.OrdinalIgnoreCase))throw new IOException("Atalho de outro aplicativo. Nenhum arquivo alterado.");
  // The folder is deleted only when nothing else remains in it.
  if(remove){File.Delete(Target);File.Delete(Shortcut);if(Directory.Exists(Folder)&&Directory.GetFileSystemEntries(Folder).Length==0)Directory.Delete(Folder);return;}
  Directory.CreateDirectory(Folder);bool created=!File.Exists(Target);
  // Writing to a temporary name and then moving keeps Target from ever being half-written; after a
  // successful move, the finally finds no temp file left to delete.
  if(created){var tmp=Path.Combine(Folder,Guid.NewGuid().ToString("N")+".tmp");try{File.WriteAllBytes(tmp,data);File.Move(tmp,Target);}finally{File.Delete(tmp);}}
  // If saving or rechecking fails, only a program copied in this call is rolled back.
  try{link.TargetPath=Target;link.WorkingDirectory=Folder;link.Save();if(!File.Exists(Shortcut)||Hash(File.ReadAllBytes(Target))!=Hash(data))throw new IOException("Instalação incompleta.");}catch{if(created)File.Delete(Target);throw;}
 }
 [STAThread] static int Main(string[] args)
 {bool self=args.Length==1&&args[0]=="--selftest";
  try
  {
   if(self)
   {var temp=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(temp);Folder=Path.Combine(temp,"App");Shortcut=Path.Combine(temp,"Teste.lnk");
    // The second call exercises repair; non-recursive Delete throws if removal left anything
    // behind.
    Change(false);Change(false);Change(true);Directory.Delete(temp);
    return 0;
   }
   Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs",Title);
   Shortcut=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Forjados Performance 2.2.2.lnk");
   bool remove=false;
   // Whether the program already exists picks the remove/repair dialog, whose default button is
   // Cancel.
   if(File.Exists(Target))
   {var answer=MessageBox.Show("Sim  •  Remover aplicativo e atalho\nNão  •  Reparar instalação\n\nFeche o painel pela bandeja e desative o início automático antes de remover. Suas preferências serão preservadas.",Title,MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button3);
    if(answer==DialogResult.Cancel)return 0;remove=answer==DialogResult.Yes;
   }
   else if(MessageBox.Show("Instalar a versão de testes para o usuário atual?\n\n"+Folder+"\n\nUm atalho será criado no menu Iniciar. Para remover, execute este instalador novamente.",Title,MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return 0;
   Change(remove);
   MessageBox.Show(remove?"Aplicativo removido.":"Instalação concluída. Abra pelo menu Iniciar.",Title);return 0;
  }catch(Exception exception){if(!self)MessageBox.Show(exception.Message,Title,MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
 }
}
