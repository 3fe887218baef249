// Stands in for Android (Mono.Android): java.io.File, on the stand-in phone's folders.
using System.IO;

namespace Java.IO
{
    /// <summary>A path on the phone's storage.</summary>
    public class File : Java.Lang.Object
    {
        private readonly string path;

        /// <summary>The file or folder at the path.</summary>
        public File(string path) { this.path = path; }

        /// <summary>The absolute path.</summary>
        public string AbsolutePath => Path.GetFullPath(path);

        /// <summary>Size in bytes of the volume that holds the path.</summary>
        public long TotalSpace => Drive?.TotalSize ?? 0;

        /// <summary>Free bytes on that volume.</summary>
        public long FreeSpace => Drive?.TotalFreeSpace ?? 0;

        /// <summary>Bytes on that volume that this app may use.</summary>
        public long UsableSpace => Drive?.AvailableFreeSpace ?? 0;

        private DriveInfo Drive
        {
            get
            {
                // The volume is that of the nearest folder that exists.
                var dir = new DirectoryInfo(AbsolutePath);
                while (dir != null && !dir.Exists) dir = dir.Parent;
                return dir == null ? null : new DriveInfo(dir.FullName);
            }
        }

        /// <inheritdoc/>
        public override string ToString() => path;
    }
}

namespace Java.Net
{
    /// <summary>java.net.URL; here only so that the namespace a using names exists.</summary>
    public sealed class URL : Java.Lang.Object
    {
        private URL() { }
    }
}
