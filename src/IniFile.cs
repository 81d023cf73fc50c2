/*
 * Reads and writes INI values through the Win32 private-profile functions. The file is named by
 * the constructor argument with an .ini extension and sits in a fixed subfolder of the user's
 * local application data folder, which is created if absent.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;  //dll access
using System.IO; // create folder

class IniFile
{
    string ini_file_folder;
    string ini_file_path;

    [DllImport("KERNEL32.DLL")]
    public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);
    [DllImport("KERNEL32.DLL")]
    public static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

    [DllImport("kernel32.dll")]
    private static extern int WritePrivateProfileString(string lpApplicationName, string lpKeyName, string lpstring, string lpFileName);

    public IniFile(string iniFilename)
    {
        ini_file_folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\SyteRa";
        ini_file_path = ini_file_folder + "\\" + iniFilename + ".ini";
        if (!Directory.Exists(ini_file_folder))
        {
            Directory.CreateDirectory(ini_file_folder);
        }

    }
    public string getValueString(string section, string key)
    {
        // The API cuts values longer than 1023 characters, and a missing key yields an empty
        // string.
        StringBuilder s = new StringBuilder(1024);
        GetPrivateProfileString(section, key, "", s, Convert.ToUInt32(s.Capacity), ini_file_path);
        return s.ToString();
    }
    public int getValueInt(string section, string key)
    {
        // A missing key yields the default 0.
        return (int)GetPrivateProfileInt(section, key, 0, ini_file_path);
    }
    public void setValueInt(string section, string key, int val)
    {
        // Stores the number as decimal text, and the API creates the file, section or key as
        // needed.
        WritePrivateProfileString(section, key, val.ToString(), ini_file_path);
    }
    public void setValueString(string section, string key, string val)
    {
        WritePrivateProfileString(section, key, val, ini_file_path);
    }
}
