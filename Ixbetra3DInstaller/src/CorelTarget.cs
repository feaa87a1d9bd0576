/*
 * Holds three settable strings describing one found install, and formats them as a single line for
 * display lists.
 */
using System.IO.Compression;
using System.Security.Principal;
using System.Windows.Forms;

namespace Ixbetra3DInstaller
{
    // Represents one Corel application installation.
    public class CorelTarget
    {
        public string DisplayName   { get; set; }
        public string Programs64Dir { get; set; }
        public string VersionTag    { get; set; }

        /// <summary>
        /// Null properties interpolate as empty text, so a missing folder still shows as empty
        /// brackets after the name.
        /// </summary>
        public override string ToString() => $"{DisplayName}  [{Programs64Dir}]";
    }
}
