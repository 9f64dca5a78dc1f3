using System.IO;
using UnityEngine;

namespace SelneNex.Utils
{
    /// <summary>
    /// FilePathUtil. Paths in the launcher's folder, the folder that holds the player's data folder.
    /// </summary>
    public static class FilePathUtil
    {
        //The launcher's folder, ending in a separator
        public static string GetLocalFolder()
        {
            return Path.GetDirectoryName(Application.dataPath) + Path.DirectorySeparatorChar;
        }

        //A sub-folder of the launcher's folder, made when missing; "" is the launcher's folder
        public static string GetLocalFolder(string name)
        {
            string path = name == "" ? GetLocalFolder() : GetLocalFolder() + name + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(path);
            return path;
        }

        public static string GetLocalFile(string name)
        {
            return GetLocalFolder() + name;
        }
    }
}
