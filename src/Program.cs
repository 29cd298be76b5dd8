/*
 * Waits for a running process with the constant's name to exit, then undoes its file changes from
 * the XML list passed as the first argument, and deletes that list. Each list entry either deletes
 * a file the process created or copies back a saved copy kept under the user's Documents folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Filemon
{
    class Program
    {
        const string APP_LOCALSTOREDIR = "Crysis2Tool";

        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // If no such process is running, nothing is restored and the list file is kept.
                Process[] pList = Process.GetProcessesByName(Program.APP_LOCALSTOREDIR);

                if (pList.Length == 0)
                    return;

                pList[0].WaitForExit();

                RestoreFiles(args[0]);

                File.Delete(args[0]);
            }
        }

        static string GetSaveGameConfigPath()
        {
            bool isVistaOrNewer = Environment.OSVersion.Version.Major > 5;
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string result = isVistaOrNewer ? string.Format(@"{0}\Saved Games\Crysis2", dir) : string.Format(@"{0}\Crysis2", dir);
            if (!Directory.Exists(result))
                result = string.Format(@"{0}\Saved Games\Crysis2", isVistaOrNewer ? Path.GetDirectoryName(dir) : dir);
            return result;
        }
        static void RestoreFiles(string xmlFile)
        {
            XmlDocument file = new XmlDocument();
            // With a null resolver, loading does not fetch external DTDs or entities.
            file.XmlResolver = null;
            file.Load(xmlFile);

            string dir = string.Format(@"{0}\{1}", Environment.GetFolderPath(Environment.SpecialFolder.Personal), Program.APP_LOCALSTOREDIR);

            foreach (XmlNode node in file.SelectNodes("//files/e"))
            {
                // An entry without a src or action attribute throws and stops the whole restore.
                string src = node.Attributes["src"].Value;
                string act = node.Attributes["action"].Value;
                if (act == "0")
                {
                    if (File.Exists(src))
                        File.Delete(src); //the file was created by the tool, so it must be deleted
                }
                else
                    if (act == "1")
                    {
                        // Backups are matched by file name only, so sources sharing a name share
                        // one backup.
                        string tmpFile = string.Format(@"{0}\{1}", dir, Path.GetFileName(src));

                        if (File.Exists(tmpFile))
                            File.Copy(tmpFile, src, true);  //original file was overwritten, so copy it back
                    }
            }
        }

    }
}
