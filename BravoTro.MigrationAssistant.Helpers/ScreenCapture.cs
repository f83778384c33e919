using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace BravoTro.MigrationAssistant.Helpers
{
    public static class ScreenCapture
    {
        /// <summary>
        /// Saves a PNG picture of the whole desktop (all screens) to path, creating its folder.
        /// </summary>
        public static void CaptureDesktopImage(string path)
        {
            var bounds = SystemInformation.VirtualScreen;
            using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}
