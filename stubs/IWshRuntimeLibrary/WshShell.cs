// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), whose shortcut calls the
// client (003) makes: WshShellClass.CreateShortcut, and TargetPath, IconLocation and Save of the
// shortcut. Save writes a Shell Link (.lnk) file that names the target by its local path.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string FullName { get; }
        string TargetPath { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        /// <summary>
        /// A shortcut for the path; nothing is written before Save.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut(pathLink);
        }

        private sealed class Shortcut : IWshShortcut
        {
            private const uint HasLinkInfo = 0x2, HasIconLocation = 0x40, IsUnicode = 0x80;
            private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

            public Shortcut(string fullName)
            {
                FullName = fullName;
            }

            public string FullName { get; private set; }
            public string TargetPath { get; set; }
            public string IconLocation { get; set; }

            /// <summary>
            /// The header, the LinkInfo with the target's local base path, and the icon location.
            /// </summary>
            public void Save()
            {
                using (var writer = new BinaryWriter(File.Create(FullName)))
                {
                    bool icon = !string.IsNullOrEmpty(IconLocation);
                    writer.Write(0x4C);
                    writer.Write(LinkClsid.ToByteArray());
                    writer.Write(HasLinkInfo | IsUnicode | (icon ? HasIconLocation : 0));
                    writer.Write(Directory.Exists(TargetPath) ? 0x10 : 0x80);
                    writer.Write(new byte[24 + 4 + 4 + 4 + 2 + 2 + 8]);

                    byte[] basePath = Encoding.Default.GetBytes(TargetPath + "\0");
                    byte[] volume = { 0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 };
                    int headerSize = 0x1C, volumeAt = headerSize, pathAt = volumeAt + volume.Length, suffixAt = pathAt + basePath.Length;
                    writer.Write(suffixAt + 1);
                    writer.Write(headerSize);
                    writer.Write(1);
                    writer.Write(volumeAt);
                    writer.Write(pathAt);
                    writer.Write(0);
                    writer.Write(suffixAt);
                    writer.Write(volume);
                    writer.Write(basePath);
                    writer.Write((byte)0);

                    if (icon)
                    {
                        writer.Write((ushort)IconLocation.Length);
                        writer.Write(Encoding.Unicode.GetBytes(IconLocation));
                    }
                    writer.Write(0);
                }
            }
        }
    }
}
