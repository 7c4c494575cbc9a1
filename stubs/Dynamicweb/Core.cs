// Stand-in for the host platform: paths below the site root (the current directory), files and conversions.
using System;
using System.IO;
using System.Text;

namespace Dynamicweb.Core
{
    public static class SystemInformation
    {
        public static string MapPath(string path)
        {
            return Path.Combine(Directory.GetCurrentDirectory(), path.TrimStart('/'));
        }
    }

    public static class Converter
    {
        public static int ToInt32(object value)
        {
            int result;
            return Int32.TryParse(Convert.ToString(value), out result) ? result : 0;
        }
    }
}

namespace Dynamicweb.Core.Helpers
{
    public static class TextFileHelper
    {
        public static void WriteTextFile(string text, string path, bool append)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new StreamWriter(path, append, Encoding.UTF8))
            {
                writer.Write(text);
            }
        }
    }
}

namespace Dynamicweb.Content.Files
{
    public static class FilesAndFolders
    {
        public static string GetFilesFolderName()
        {
            return "Files";
        }
    }
}

namespace Dynamicweb.Content.Files.Information
{
    public enum MessageType
    {
        Success,
        Error
    }
}
