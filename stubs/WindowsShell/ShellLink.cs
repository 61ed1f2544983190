// Stand-in for the COM interop assemblies of the Windows Script Host object model (IWshRuntimeLibrary) and of
// Shell32, which no registry serves: the shortcut (.lnk) types the client uses, with only the members it calls.
// A shortcut is written and read back in the Shell Link (.lnk) binary format: a header, the LinkInfo holding the
// target's local path, and the description and working folder as strings.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string Description { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string pathLink;

        public WshShortcut(string pathLink)
        {
            this.pathLink = pathLink;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllBytes(pathLink, WindowsShellStandIn.ShellLinkFile.Write(TargetPath, WorkingDirectory, Description));
        }
    }
}

namespace Shell32
{
    public interface Shell
    {
        Folder NameSpace(object dir);
    }

    public class ShellClass : Shell
    {
        public Folder NameSpace(object dir)
        {
            return new Folder(dir.ToString());
        }
    }

    public class Folder
    {
        private readonly string path;

        internal Folder(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The item of that name in the folder, or null when there is none.
        /// </summary>
        public FolderItem ParseName(string name)
        {
            string itemPath = System.IO.Path.Combine(path, name);
            return File.Exists(itemPath) ? new FolderItem(itemPath) : null;
        }
    }

    public class FolderItem
    {
        private readonly string path;

        internal FolderItem(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The shortcut this item is, as a ShellLinkObject.
        /// </summary>
        public object GetLink
        {
            get { return new ShellLinkObject(WindowsShellStandIn.ShellLinkFile.ReadTarget(File.ReadAllBytes(path))); }
        }
    }

    public class ShellLinkObject
    {
        internal ShellLinkObject(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }
}

namespace WindowsShellStandIn
{
    internal static class ShellLinkFile
    {
        private const int HasLinkTargetIDList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasWorkingDir = 0x10, IsUnicode = 0x80;
        private static readonly Guid linkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        public static byte[] Write(string targetPath, string workingDirectory, string description)
        {
            Uri uri;
            if (targetPath != null && Uri.TryCreate(targetPath, UriKind.Absolute, out uri) && uri.IsFile)
            {
                targetPath = uri.LocalPath;
            }
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(0x4C);
            writer.Write(linkClsid.ToByteArray());
            writer.Write(HasLinkInfo | HasName | HasWorkingDir | IsUnicode);
            writer.Write(new byte[4 + 3 * 8 + 4 + 4]);
            writer.Write(1);
            writer.Write(new byte[2 + 2 + 4 + 4]);

            // LinkInfo: its header, a VolumeID of a fixed drive without a label, the local path and an empty suffix.
            byte[] localBasePath = Encoding.Default.GetBytes((targetPath ?? "") + "\0");
            const int headerSize = 0x1C, volumeIdSize = 0x11;
            writer.Write(headerSize + volumeIdSize + localBasePath.Length + 1);
            writer.Write(headerSize);
            writer.Write(1);
            writer.Write(headerSize);
            writer.Write(headerSize + volumeIdSize);
            writer.Write(0);
            writer.Write(headerSize + volumeIdSize + localBasePath.Length);
            writer.Write(volumeIdSize);
            writer.Write(3);
            writer.Write(0);
            writer.Write(0x10);
            writer.Write((byte)0);
            writer.Write(localBasePath);
            writer.Write((byte)0);

            writeString(writer, description);
            writeString(writer, workingDirectory);
            writer.Write(0);
            return stream.ToArray();
        }

        /// <summary>
        /// The local path of the target that the LinkInfo of a shortcut holds.
        /// </summary>
        public static string ReadTarget(byte[] link)
        {
            int flags = BitConverter.ToInt32(link, 0x14);
            int offset = 0x4C;
            if ((flags & HasLinkTargetIDList) != 0)
            {
                offset += 2 + BitConverter.ToUInt16(link, offset);
            }
            if ((flags & HasLinkInfo) == 0)
            {
                return "";
            }
            return readAnsi(link, offset + BitConverter.ToInt32(link, offset + 0x10)) + readAnsi(link, offset + BitConverter.ToInt32(link, offset + 0x18));
        }

        private static void writeString(BinaryWriter writer, string value)
        {
            value = value ?? "";
            writer.Write((ushort)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        private static string readAnsi(byte[] link, int start)
        {
            int end = Array.IndexOf(link, (byte)0, start);
            return Encoding.Default.GetString(link, start, end - start);
        }
    }
}
