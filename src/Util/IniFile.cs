using System.Runtime.InteropServices;
using System.Text;

namespace TiAgent.Util
{
    /// <summary>
    /// Thin wrapper over the Win32 profile calls; every call uses the path given at construction.
    /// </summary>
    public class IniFile
    {
        public string path;

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        static extern long WritePrivateProfileString(string section, string key,
        string val, string filePath); // sets a string in an INI file

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        // retrieves a string from the specified section in an initialization
        // file.
        static extern int GetPrivateProfileString(string section, string key,
          string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            // In the Win32 call, a null Key removes the whole section and a null Value removes the
            // key.
            WritePrivateProfileString(Section, Key, Value, path);
        }

        public string IniReadValue(string Section, string Key)
        {
            // Values longer than the buffer come back truncated, since the size counts the
            // terminating null.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, path);
            return temp.ToString();
        }
    }
}
