using System;
using System.IO;
using System.Security.Principal;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Common.Constants;
using System.Security.Cryptography;
using System.Text;
using System.Security.AccessControl;
using System.Threading;
using System.Diagnostics;
using System.Linq;

namespace BravoTro.MigrationAssistant.Helpers.Storage
{
    using BravoTro.MigrationAssistant.Helpers.Logging;
    using System.Security.Principal;

    public class StorageHelper
    {
        private static Mutex _mutexLock;
        public static String _UserDataFolder;
        public static String _SystemDataFolder;
        private static Mutex MutexLock
        {
            get
            {
                // Created on first use. The mutex starts unowned, so callers must WaitOne before
                // touching the store.
                if (_mutexLock == null)
                {
                    bool createdNew;
                    // The Global\ prefix makes this one mutex visible across all sessions, so the
                    // service and per-user processes serialize their file access on the same lock.
                    _mutexLock = new Mutex(false, @"Global\BravoTro.Storage", out createdNew);
                    // Everyone gets full control so processes running under different accounts can
                    // open and wait on the mutex that another account created.
                    var mr = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                    var ms = new MutexSecurity();
                    ms.AddAccessRule(mr);
                    try { _mutexLock.SetAccessControl(ms); } catch (PlatformNotSupportedException) { } // no ACLs on named mutexes under Mono
                }

                return _mutexLock;
            }
        }

        public static String GetUserAppDataFolder
        {
            get
            {
                // The value is cached after the first read. Assigning the public field beforehand
                // overrides the constant.
                if (_UserDataFolder == null)
                    _UserDataFolder = ApplicationConstants.SystemFolders.CYDATIAAppDataFolder;
                return _UserDataFolder;
            }
        }

        public static String GetSystemAppDataFolder
        {
            get
            {
                // As with the user folder, the first value read or assigned is kept.
                if (_SystemDataFolder == null)
                    _SystemDataFolder = ApplicationConstants.SystemFolders.CYDATIAServiceDataFolder;
                return _SystemDataFolder;
            }
        }

        /// <summary>
        /// Writes a file into the data store.
        /// </summary>
        /// <param name="data">The data to write</param>
        /// <param name="FilePath">The folder path in data store to use to write the file.</param>
        /// <param name="FileName">The actual file name to write the logging contents to.</param>
        /// <param name="encryptData">Encrypt the contents of the file when written to disk</param>
        /// <param name="systemFolder">If we want to write to the system folder instead of the user specific folder.</param>
        public static bool CreateUpdateDataFile(object data, string FilePath, String FileName, bool encryptData, bool systemFolder = false)
        {
            Directory.CreateDirectory(FilePath);

            var fileLocation = Path.Combine(FilePath, FileName);
            var retVal = false;

            string message = string.Empty;
            // Each check logs and returns false before the file is opened. The directory itself
            // has already been created by this point.
            if (!ApplicationConstants.IsWhiteListedFolder(FilePath))
            {
                ClientAppLogging.Log("FilePath '" + FilePath + "\\" + FileName + "' cannot be written since the path is not in white list", System.Diagnostics.TraceEventType.Error);
                return retVal;
            }

            if (!ApplicationConstants.IsFileNeutral(FileName, out message))
            {
                ClientAppLogging.Log("FilePath '" + FilePath + "\\" + FileName + "' cannot be written - " + message, System.Diagnostics.TraceEventType.Error);
                return retVal;
            }

            if (!ApplicationConstants.IsWhiteListedFileExtension(FileName))
            {
                ClientAppLogging.Log("FilePath '" + FilePath + "\\" + FileName + "' cannot be written since it's extension is not in white list", System.Diagnostics.TraceEventType.Error);
                return retVal;
            }

            try
            {
                // Waits up to two minutes for other processes to finish with the store. The
                // finally block releases the mutex.
                MutexLock.WaitOne(new TimeSpan(0, 2, 0));
                // OpenOrCreate does not truncate, so an existing file keeps its old contents until
                // the SetLength(0) below, which runs only when there is real content to write.
                using (var file = new FileStream(fileLocation, FileMode.OpenOrCreate))
                {
                    // No byte-order mark is written, so the file holds only the serialized or
                    // Base64 text.
                    using (var stream = new StreamWriter(file, new UTF8Encoding(false)))
                    {
                        string contents = WCFRESTHelper.Serialize(data);
                        // Empty content is not encrypted so that the length check below still sees
                        // zero.
                        if (encryptData && contents.Length > 0)
                        {
                            // The scope chosen here must match the systemFolder flag passed to
                            // GetStoreDataFromFile. LocalMachine data can be decrypted by any
                            // account on the machine, CurrentUser data only by the same user.
                            if (systemFolder)
                            {
                                contents = Encrypt(contents, DataProtectionScope.LocalMachine);
                            }
                            else
                            {
                                contents = Encrypt(contents, DataProtectionScope.CurrentUser);
                            }
                        }

                        // Check if we want to write an empty file or if the contents of the
                        // file are nothing but zeros - in those cases log and do not write.
                        if (contents.Length == 0)
                        {
                            // Nothing is written in this branch, and the method returns false.
                            ClientAppLogging.Log(String.Format("Warning: Writing 0 length file '{0}' ignored. {1}", fileLocation, encryptData ? "Encrypted" : "Not encrypted"), System.Diagnostics.TraceEventType.Warning, 4444444);
                        }
                        else if (fileContentsAreAllZero(contents))
                        {
                            ClientAppLogging.Log(String.Format("Warning: Writing entire file '{0}' with {1} zeros ignored. {2}", fileLocation, contents.Length, encryptData ? "Encrypted" : "Not encrypted"), System.Diagnostics.TraceEventType.Warning, 4444444);
                        }
                        else
                        {
                            // Truncation happens here rather than on open, so empty or all-NUL
                            // output leaves the previous file intact. It also stops shorter new
                            // content from leaving old bytes at the end.
                            file.SetLength(0);
                            stream.Write(contents);
                            retVal = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // We couldnt create the file, or lock was not able to be aquired.  Log the error...
                ClientAppLogging.Log(String.Format("Exception writing user data file: {0}", fileLocation), e, System.Diagnostics.TraceEventType.Error, 4444444);
            }
            finally
            {
                MutexLock.ReleaseMutex();
            }

            return retVal;
        }

        /// <summary>
        /// Determine if every character in the string is the same thing (0).  Do we want to write such a file?
        /// </summary>
        private static bool fileContentsAreAllZero(string info)
        {
            // This compares against the NUL character (code 0), not the digit '0'. An empty string
            // returns true, but the caller checks for length 0 first.
            foreach (char c in info)
            {
                if (c != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes a file from the data store.
        /// </summary>
        /// <param name="fileLocation">The path to the data store file.</param>
        public static void DeleteDataFile(String fileLocation)
        {
            var FileName = Path.GetFileName(fileLocation);
            // FilePath keeps its trailing separator, e.g. "C:\Data\a.json" gives FileName "a.json"
            // and FilePath "C:\Data\".
            var FilePath = fileLocation.Replace(FileName, "");

            string message = string.Empty;
            if (!ApplicationConstants.IsWhiteListedFolder(FilePath))
            {
                ClientAppLogging.Log("FilePath '" + FilePath + "\\" + FileName + "' will not be deleted since the path is not in white list", System.Diagnostics.TraceEventType.Error);
                return;
            }

            if (!ApplicationConstants.IsFileNeutral(FileName, out message))
            {
                ClientAppLogging.Log("FilePath '" + FilePath + "\\" + FileName + "' cannot be deleted - " + message, System.Diagnostics.TraceEventType.Error);
                return;
            }

            if (!ApplicationConstants.IsWhiteListedFileExtension(FileName))
            {
                ClientAppLogging.Log("FilePath '" + FilePath + "\\" + FileName + "' cannot be deleted since it's extension is not in white list", System.Diagnostics.TraceEventType.Error);
                return;
            }

            try
            {
                MutexLock.WaitOne(new TimeSpan(0, 2, 0));
                // A missing file is not an error. The method returns quietly.
                if (File.Exists(fileLocation))
                {
                    File.Delete(fileLocation);
                }
            }
            catch (Exception e)
            {
                // We couldnt delete the file, or lock was not able to be aquired.  Log the error...
                ClientAppLogging.Log(String.Format("Exception deleting file: {0}", fileLocation), e, System.Diagnostics.TraceEventType.Error, 4444444);
            }
            finally
            {
                MutexLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Does the file exist?
        /// </summary>
        /// <param name="path">The file path to check.</param>
        /// <returns>Returns true if the file exists, false otherwise.</returns>
        public static bool FileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Get a list of all files in the specified directory.
        /// </summary>
        /// <param name="directoryPath">The directory to enumerate.</param>
        /// <returns>A string to be written to loggine describing the files in the directory.</returns>
        public static string FolderListing(String directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    return "Directory " + directoryPath + " does not exist";
                }
                // Only top-level files are listed, as full paths joined with "; ".
                return "Listing of files in " + directoryPath + " " + String.Join("; ", Directory.EnumerateFiles(directoryPath));
            }
            catch (Exception e)
            {
                return "Listing of files in directory " + directoryPath + " encountered exception: " + e;
            }
        }

        /// <summary>
        /// Get a list of all files in the specified directory and subdirectories and get their sizes.
        /// </summary>
        /// <param name="directoryPath">The directory to enumerate.</param>
        /// <param name="sb">StringBuilder to store file listing.</param>
        public static bool FolderListingWithSizes(String directoryPath, StringBuilder sb, bool includeSubdirectories = false, bool includeFileVersion = true, bool printHeaderRow = true, string pathPrefix = "")
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    sb.AppendLine("Directory " + directoryPath + " does not exist");
                }
                else
                {
                    var di = new DirectoryInfo(directoryPath);
                    var fileInfoArray = di.GetFiles();
                    var fileCount = fileInfoArray.Count();
                    if (fileCount > 0)
                    {
                        if (printHeaderRow)
                        {
                            sb.AppendLine(String.Format("{0} file(s)", fileCount));
                            // These column widths match the row format below. Recursive calls pass
                            // printHeaderRow false, so only the top-level call prints the header.
                            sb.AppendFormat("{0,-60}\t{1,-12}\t{2,-20}\t{3,-20}\t{4}", "Name", "Bytes", "Created UTC", "Modified UTC", "[Version]");
                            sb.AppendLine();
                        }

                        foreach (var fileInfo in fileInfoArray)
                        {
                            var filename = pathPrefix + fileInfo.Name;
                            // The ":g" format gives the short date and time in the current
                            // culture.
                            sb.AppendFormat("{0,-60}\t{1,-12}\t{2,-20:g}\t{3,-20:g}", filename, fileInfo.Length, fileInfo.CreationTimeUtc, fileInfo.LastWriteTimeUtc);

                            var extension = fileInfo.Extension;
                            if (includeFileVersion && !string.IsNullOrEmpty(extension))
                            {
                                // For example, ".DLL" becomes "dll".
                                extension = extension.ToLower().Replace(".", "");
                                if (extension == "exe" || extension == "dll")
                                {
                                    // A file whose version cannot be read gets "Ver: ?" instead of
                                    // ending the whole listing.
                                    try
                                    {
                                        var versionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);
                                        sb.AppendFormat("\t{0}", versionInfo.FileVersion);
                                    }
                                    catch (Exception)
                                    {
                                        sb.Append("\tVer: ?");
                                    }
                                }
                            }

                            sb.AppendLine();
                        }
                    }
                    else
                    {
                        sb.AppendLine("- no files found -");
                    }
                    // A blank line separates each directory's block in the output.
                    sb.AppendLine();

                    if (includeSubdirectories)
                    {
                        var subDirArray = di.GetDirectories();
                        if (subDirArray.Count() > 0)
                        {
                            foreach (var subDir in subDirArray)
                            {
                                // The prefix is only the immediate subdirectory name, e.g. a file
                                // in a\b\ is listed as "b/file", not "a/b/file".
                                FolderListingWithSizes(Path.Combine(directoryPath, subDir.Name), sb, true, includeFileVersion, false, subDir.Name + "/");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error goes into the listing text as well as the log.
                var explanation = "Listing of files in directory " + directoryPath + " encountered exception";
                sb.AppendLine(explanation + ": " + e.Message);
                LoggingHelper.Log(explanation, e, System.Diagnostics.TraceEventType.Error);
            }

            // The result is always true, even when the directory is missing or an exception
            // occurred.
            return true;
        }

        /// <summary>
        /// Gets an object of shared data from the shared folder and returns it if it exists.
        /// </summary>
        /// <typeparam name="T">The type to cast the returned data to.</typeparam>
        /// <param name="path">The file path.</param>
        /// <returns>An object deserialized from the file.</returns>
        public static T GetStoreDataFromFile<T>(String path, bool dataIsEncrypted, bool systemFolder = false)
        {
            var fileText = string.Empty;
            var retObj = default(T);

            // A missing file yields default(T) without taking the lock.
            if (!File.Exists(path)) return retObj;

            // Read the file...
            try
            {
                MutexLock.WaitOne(new TimeSpan(0, 2, 0));
                fileText = File.ReadAllText(path);
            }
            finally
            {
                MutexLock.ReleaseMutex();
            }

            // An empty file also yields default(T) and, unlike unreadable content, is not deleted.
            if (String.IsNullOrEmpty(fileText)) return retObj;

            // Now try and deserialize the text...
            try
            {
                // A scope that differs from the one used when writing makes Decrypt throw, which
                // ends in the catch below and deletes the file.
                if (dataIsEncrypted)
                {
                    if(systemFolder)
                        fileText = Decrypt(fileText, DataProtectionScope.LocalMachine);
                    else
                        fileText = Decrypt(fileText, DataProtectionScope.CurrentUser);
                }

                // A cast failure is caught below the same way as bad text, so the file is deleted
                // then too.
                retObj = (T)WCFRESTHelper.Deserialize(fileText, typeof(T));
            }
            catch (Exception ex)
            {
                // Encrypted contents are replaced by "<protected>" in the log. Plain-text contents
                // are logged as they are.
                LoggingHelper.Log(String.Format("Contents of '{0}' cannot be {1}deserialized. Data: '{2}'. It will be deleted.", path,
                    dataIsEncrypted ? "decrypted and " : "", dataIsEncrypted ? "<protected>" : fileText), ex, System.Diagnostics.TraceEventType.Error, 4555555);
                // The read lock has already been released here. DeleteDataFile takes it again and
                // applies the same whitelist, neutrality and extension checks, so a rejected path
                // is logged and kept.
                DeleteDataFile(path);
            }

            return retObj;
        }

        /// <summary>
        /// Encrypts plainText data with current user scope.
        /// </summary>
        /// <returns>Returns encrypted data.</returns>
        public static string EncryptWithUserScope(string plainText)
        {
            return Encrypt(plainText, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Encrypts plainText data with local user scope.
        /// </summary>
        /// <returns>Returns encrypted data.</returns>
        public static string Encrypt(string plainText, DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(plainText);
            // No entropy is passed, so decrypting needs only the same scope and the same user or
            // machine.
            byte[] encryptedData = ProtectedData.Protect(dataBytes, null, scope);

            // Base64 lets the protected bytes be stored and passed around as text.
            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Encrypts plainText data with user token.
        /// </summary>
        /// <returns>Returns encrypted data.</returns>
        public static string EncryptWithImpersonation(string plainText, IntPtr userToken)
        {
            WindowsIdentity ident = new WindowsIdentity(userToken);
            // While impersonating, CurrentUser scope refers to the token's user rather than the
            // process account.
            WindowsImpersonationContext cont = ident.Impersonate();

            string encryptData;
            try
            {
                encryptData = Encrypt(plainText, DataProtectionScope.CurrentUser);
            }
            finally
            {
                // Undo runs in finally so the thread returns to its own identity even if
                // encryption throws.
                cont.Undo();
            }

            return encryptData;
        }

        /// <summary>
        /// Decrypts encryptedText data with current user scope.
        /// </summary>
        /// <returns>Returns decrypted data.</returns>
        public static string DecryptWithUserScope(string encryptedText)
        {
            return Decrypt(encryptedText, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Decrypts encryptedText data with local user scope.
        /// </summary>
        /// <returns>Returns decrypted data.</returns>
        public static string Decrypt(string encryptedText, DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            byte[] encryptedBytes = null;
            try
            {
                encryptedBytes = Convert.FromBase64String(encryptedText);
            }
            catch (FormatException e)
            {
                LoggingHelper.Log(string.Format("encryptedText is corrupted. Length = {0} Data: {1}", encryptedText.Length, encryptedText), TraceEventType.Verbose);
                // Callers see a plain Exception with the FormatException as its inner exception.
                throw new Exception("encryptedText cannot be converted to bytes.", e);
            }

            try
            {
                byte[] clearBytes = ProtectedData.Unprotect(encryptedBytes, null, scope);
                return Encoding.UTF8.GetString(clearBytes);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(string.Format("encryptedBytes are corrupted. Length = {0} Data: {1}", encryptedBytes.Length, encryptedText), ex, TraceEventType.Error, 4555555);
                // Unprotect failures are likewise rethrown as a plain Exception, after logging the
                // Base64 text.
                throw new Exception("encryptedBytes cannot be decrypted due to an exception.", ex);
            }
        }


        /// <summary>
        /// Decrypts encryptedText data with user token.
        /// </summary>
        /// <returns>Returns decrypted data.</returns>
        public static string DecryptWithImpersonation(string encryptedText, IntPtr userToken)
        {
            WindowsIdentity ident = new WindowsIdentity(userToken);
            WindowsImpersonationContext cont = ident.Impersonate();

            string clearText;
            try
            {
                try
                {
                    // User scope is tried first, with a fall back to machine scope, so text
                    // protected either way can be read. If both fail, the second exception
                    // propagates after Undo.
                    clearText = Decrypt(encryptedText, DataProtectionScope.CurrentUser);
                }
                catch
                {
                    LoggingHelper.Log("Try decryting with DataProtectionScope.LocalMachine", TraceEventType.Verbose);
                    clearText = Decrypt(encryptedText, DataProtectionScope.LocalMachine);
                }
            }
            finally
            {
                cont.Undo();
            }

            return clearText;
        }

        /// <summary>
        /// Serializes the data for sharing.
        /// </summary>
        /// <param name="data">The data to be serialized.</param>
        /// <returns>A serialized string.</returns>
        public static string SerializeData(object data)
        {
            String retVal = null;

            try
            {
                // On failure the exception is logged, and null is returned.
                retVal = WCFRESTHelper.Serialize(data);;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception serializing data: {0}", data.GetType().ToString()), ex, System.Diagnostics.TraceEventType.Error, 4444444);
            }

            return retVal;
        }

        /// <summary>
        /// Deserialize a string into a typed object.
        /// </summary>
        /// <typeparam name="T">The object type to return.</typeparam>
        /// <param name="info">The string data to deserialize.</param>
        /// <returns>The typed object.</returns>
        public static T DeserializeString<T>(string info)
        {
            T retObj = default(T);

            // We need a minimum of something.  Avoids writing empty logs and going into catch for bad format.
            if (String.IsNullOrEmpty(info)) return retObj;

            try
            {
                // Deserialization errors are logged with the input text, and default(T) is
                // returned.
                retObj = (T)WCFRESTHelper.Deserialize(info, typeof(T));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(String.Format("String cannot be deserialized into type. Data: '{0}'", info), ex, System.Diagnostics.TraceEventType.Error, 4555555);
            }

            return retObj;
        }
    }

}
