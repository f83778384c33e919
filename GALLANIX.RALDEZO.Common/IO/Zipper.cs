/*
 * Builds a zip archive on a caller-supplied stream. Each Add writes one complete entry from a byte
 * array, and Dispose finishes the zip stream and then closes the target stream. Location is only
 * stored and returned.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace GALLANIX.RALDEZO.Common.IO
{
    public class Zipper : IDisposable
    {
        
        protected Stream _TargetStream { get; set; }
        protected ZipOutputStream _ZipStream { get; set; }

        protected string _location { get; set; }
        
		public Zipper(Stream targetStream, string location, int compression = 5)
		{
            this._TargetStream = targetStream;
            this._ZipStream = new ZipOutputStream(this._TargetStream);
            // The level goes to SharpZipLib unchanged; the default 5 sits in the middle of its 0–9
            // scale.
            this._ZipStream.SetLevel(compression);
			_location = location;
        }
        
        public string Location
        {
            get { return _location; }
        }

        public void Add(ZipFile file)
        {
            Add(file.Path, file.Content, file.IsUnicodePath);
        }

        public void Add(string relativePath, byte[] fileContent)
        {
            Add(relativePath, fileContent, true);
        }

        public void Add(string relativePath, byte[] fileContent, bool unicodePath)
        {
            // CleanName normalizes the entry name, and each entry is stamped with the local time
            // of the call.
            ZipEntry entry = new ZipEntry(ZipEntry.CleanName(relativePath));
            entry.IsUnicodeText = unicodePath;
            entry.DateTime = DateTime.Now;
            this._ZipStream.PutNextEntry(entry);
            this._ZipStream.Write(fileContent, 0, fileContent.Length);
            this._ZipStream.CloseEntry();
        }

        public void Dispose()
        {
            // Disposing the zip stream first lets it finish the archive on the target before the
            // target is closed.
            this._ZipStream.IsStreamOwner = false;
            this._ZipStream.Dispose();

            this._TargetStream.Dispose();
        }
    }
 
}
