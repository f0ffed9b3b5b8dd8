/*
 * Stand-in for the Windows Script Host shell object (ProgID "WScript.Shell"), which needs COM and
 * so does not exist under Mono. Setup falls back to it only where the runtime cannot activate COM
 * objects. CreateShortcut loads an existing shortcut file, as the real one does; Save writes the
 * target and working folder to it as two text lines instead of the binary .lnk format.
 */
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
    }

    public class Shortcut
    {
        readonly string file;
        public string TargetPath = "", WorkingDirectory = "";
        public Shortcut(string path)
        {
            file = path;
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            TargetPath = lines.Length > 0 ? lines[0] : ""; WorkingDirectory = lines.Length > 1 ? lines[1] : "";
        }
        public void Save() { File.WriteAllLines(file, new[] { TargetPath, WorkingDirectory }); }
    }
}
