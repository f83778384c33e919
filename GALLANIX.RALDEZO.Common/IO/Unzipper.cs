/*
 * Reads zip archives with SharpZipLib. An Unzipper instance wraps one input stream and lazily
 * yields each file entry as a ZipFile that holds its path and its whole content in memory.
 * ExtractToDirectory instead writes the entries of an archive file straight to disk. Entries come
 * in stream order, so each enumeration of an instance continues from the stream position the last
 * one left. Dispose closes both the zip stream and the stream given to the constructor, so that
 * stream belongs to the Unzipper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace GALLANIX.RALDEZO.Common.IO
{
    public class Unzipper : IEnumerable<ZipFile>, IDisposable
    {
        protected Stream _TargetStream { get; set; }
        protected ZipInputStream _ZipStream { get; set; }

        public Unzipper(Stream targetStream)
        {
            this._TargetStream = targetStream;
            this._ZipStream = new ZipInputStream(this._TargetStream);
        }

		/// <summary>
		/// Each step reads the next entry header and copies that entry's bytes to its end before
		/// yielding, skipping directory entries. The stream is never rewound, so enumerating again
		/// resumes where the previous enumeration stopped.
		/// </summary>
		public IEnumerator<ZipFile> GetEnumerator()
		{
            ZipEntry entry;
	        while ((entry = this._ZipStream.GetNextEntry()) != null)
	        {
		        if (entry.IsFile)
		        {
			        ZipFile file = new ZipFile() { Path = entry.Name, IsUnicodePath = entry.IsUnicodeText };

			        // Copy the file
			        byte[] data = new byte[4096];
			        using (MemoryStream contentStream = new MemoryStream())
			        {
				        StreamUtils.Copy(this._ZipStream, contentStream, data);
				        file.Content = contentStream.ToArray();
			        }

			        // Return the file
			        yield return file;
		        }
	        }
        }

	    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	    {
		    return this.GetEnumerator();
	    }


        public static void ExtractToDirectory(string zipFile, string targetDirectory,Action<string> reportStatus = null)
        {
            // A null or empty target is reported through the optional callback, and the method
            // returns without opening the zip file.
            if (string.IsNullOrEmpty(targetDirectory))
            {
                if (reportStatus != null)
                    reportStatus("ExtractToDirectory requires a valid directory to unzip to; none given");

                return;
            }

            if (!Directory.Exists(targetDirectory))
                Directory.CreateDirectory(targetDirectory);

            string baseDirectory = Path.GetFullPath(targetDirectory);
            // The trailing separator stops the prefix check below from accepting a sibling folder,
            // such as C:\out2 for a base of C:\out.
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDirectory += Path.DirectorySeparatorChar;

            using (FileStream zipStream = File.OpenRead(zipFile))
            using (ZipInputStream zipInput = new ZipInputStream(zipStream))
            {
                byte[] buffer = new byte[4096];
                ZipEntry entry;
                while ((entry = zipInput.GetNextEntry()) != null)
                {
                    // GetFullPath resolves '..' in entry names. For example, base C:\out\ and
                    // entry ../x.txt give C:\x.txt, which fails the prefix check and is skipped.
                    string destinationPath = Path.GetFullPath(Path.Combine(baseDirectory, entry.Name));
                    if (!destinationPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        if (reportStatus != null)
                            reportStatus("Skipping entry outside of the target directory: " + entry.Name);

                        continue;
                    }

                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(destinationPath);
                        continue;
                    }

                    if (!entry.IsFile)
                        continue;

                    string destinationDirectory = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrEmpty(destinationDirectory))
                        Directory.CreateDirectory(destinationDirectory);

                    // Will always overwrite if target filenames already exist
                    using (FileStream output = File.Create(destinationPath))
                    {
                        StreamUtils.Copy(zipInput, output, buffer);
                    }
                }
            }

        }

	    public void Dispose()
	    {
            if (this._ZipStream != null)
            {
                // Clearing IsStreamOwner keeps the zip stream from closing the target, which is
                // disposed on its own next. Setting both to null makes a second Dispose do
                // nothing.
                this._ZipStream.IsStreamOwner = false;
                this._ZipStream.Dispose();
                this._ZipStream = null;
            }

            if (this._TargetStream != null)
            {
                this._TargetStream.Dispose();
                this._TargetStream = null;
            }
        }
    }

	public class ZipFile
	{
		public string Path { get; set; }
		public byte[] Content { get; set; }
		public bool IsUnicodePath { get; set; }

		/// <summary>
		/// Defaults to true, the same value Zipper's two-argument Add passes.
		/// </summary>
		public ZipFile()
		{
			this.IsUnicodePath = true;
		}
	}
}
