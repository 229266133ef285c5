/*
 * Packs a folder tree or a single file into a zip archive, optionally with a password, and
 * extracts an archive into a folder using SharpZipLib streams. Each public method returns false on
 * a missing input or on a caught exception; Zip picks the folder or file path by what exists on
 * disk. Packing a folder recurses through the private ZipDirectory. It writes one entry per
 * directory and per file, with names built from the parent entry name. Files are read whole into
 * memory before being written.
 */
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace MiniLaunch.Classes.Core.ZipHelper
{
    public class ZipHelper
    {
        /// <summary>
        /// Compression folder
        /// </summary>
        /// <param name="folderToZip"></param>
        /// <param name="zipStream"></param>
        /// <param name="parentFolderName"></param>
        /// <returns></returns>
        static bool ZipDirectory(string folderToZip, ZipOutputStream zipStream, string parentFolderName)
        {
            // Writes folderToZip and everything below it into an open zipStream under
            // parentFolderName. It returns false if any file in this folder fails or any subfolder
            // returns false.
            if (folderToZip == null)
            {
                return false;
            }
            bool result = true;
            string[] folders, fileNames;
            ZipEntry entry = null;
            FileStream fs = null;
            Crc32 crc = new Crc32();
            // Entry names end in '/' so readers treat them as directories. Example: C:\data\Maps
            // with parent "" gives "Maps/", its file a.txt becomes "Maps/a.txt", and subfolder
            // Tiles is zipped with parent "Maps/" to give "Maps/Tiles/". Path.Combine adds no
            // separator after the trailing '/'.
            string entryName = Path.Combine(parentFolderName, Path.GetFileName(folderToZip) + "/");
            try
            {
                entry = new ZipEntry(entryName);
                zipStream.PutNextEntry(entry);
                zipStream.Flush();
                fileNames = Directory.GetFiles(folderToZip);
                foreach (string file in fileNames)
                {
                    fs = File.OpenRead(file);
                    // The whole file is buffered so its CRC and size can be set on the entry
                    // before PutNextEntry writes the header.
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);
                    entry = new ZipEntry(Path.Combine(entryName, Path.GetFileName(file)));
                    entry.DateTime = DateTime.Now;
                    entry.Size = fs.Length;
                    fs.Close();
                    fs.Dispose();
                    fs = null;

                    crc.Reset();
                    crc.Update(buffer);
                    entry.Crc = crc.Value;
                    zipStream.PutNextEntry(entry);
                    zipStream.Write(buffer, 0, buffer.Length);
                }
            }
            catch
            {
                result = false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                if (entry != null)
                {
                    entry = null;
                }
                // Forces collections to release the per-file buffers once this folder's files are
                // written.
                GC.Collect();
                GC.Collect(1);
            }
            // Subfolders are visited even when this folder's files failed, but the first subfolder
            // that returns false stops the walk. Otherwise the stored result decides the return
            // value.
            folders = Directory.GetDirectories(folderToZip);
            foreach (string folder in folders)
                if (!ZipDirectory(folder, zipStream, entryName))
                    return false;
            return result;
        }

        public static bool ZipDirectory(string folderToZip, string zipedFile,string password)
        {
            bool result = false;
            if (!Directory.Exists(folderToZip))
                return result;
            // File.Create overwrites any existing archive at zipedFile. Level 6 sits on Deflate's
            // 0 to 9 scale between speed and size.
            ZipOutputStream zipStream = new ZipOutputStream(File.Create(zipedFile));
            zipStream.SetLevel(6);
            // A null or empty password leaves the archive unencrypted; the two-argument overload
            // passes null.
            if(!string.IsNullOrEmpty(password))
            {
                zipStream.Password = password;
            }
            try
            {
                result = ZipDirectory(folderToZip, zipStream, "");
            }
            finally
            {
                // Finish writes the archive's closing directory. It runs in finally so the archive
                // is closed even when the recursive call throws, and that exception still reaches
                // the caller.
                zipStream.Finish();
                zipStream.Close();
            }
            return result;
        }

        public static bool ZipDirectory(string folderToZip, string zipedFile)
        {
            return ZipDirectory(folderToZip, zipedFile, null);
        }


        public static bool ZipFile(string fileToZip, string zipedFile, string password)
        {
            bool result = true;
            ZipOutputStream zipStream = null;
            FileStream fs = null;
            ZipEntry ent = null;
            // A missing source returns false before any archive file is created.
            if ( !File.Exists(fileToZip))
                return false;

            try
            {

                fs = File.OpenRead(fileToZip);
                byte[] buffer = new byte[fs.Length];
                fs.Read(buffer, 0, buffer.Length);
                fs.Close();
                fs = File.Create(zipedFile);
                zipStream = new ZipOutputStream(fs);
                if(!string.IsNullOrEmpty(password))
                {
                    zipStream.Password = password;
                }
                // The entry holds only the file name, so the archive keeps no folder path for it.
                ent = new ZipEntry(Path.GetFileName(fileToZip));
                zipStream.PutNextEntry(ent);
                zipStream.SetLevel(6);

                zipStream.Write(buffer, 0, buffer.Length);
            }
            catch
            {
                result = false;
            }
            finally
            {
                if (zipStream != null)
                {
                    zipStream.Finish();
                    zipStream.Close();
                }
                if (ent != null)
                {
                    ent = null;
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
            GC.Collect();
            GC.Collect(1);
            return result;
        }

        public static bool ZipFile(string fileToZip, string zipedFile)
        {
            return ZipFile(fileToZip, zipedFile, null);
        }

        public static bool Zip(string fileToZip, string zipedFile, string password)
        {

            bool result = false;
            // Folders are checked first, and a path that is neither a folder nor a file returns
            // false.
            if (Directory.Exists(fileToZip))
                result = ZipDirectory(fileToZip, zipedFile, password);
            else if (File.Exists(fileToZip))
                 result = ZipFile(fileToZip, zipedFile, password);
            return result;
        }

        public static bool Zip(string fileToZip, string zipedFile)
        {
            return Zip(fileToZip, zipedFile, null);
        }

        /// <summary>
        /// Unzip
        /// </summary>
        /// <param name="fileToUnZip">Zip file path</param>
        /// <param name="zipedFolder">Unzip folder path</param>
        /// <param name="password">Zip password</param>
        /// <returns>Whether Unzip successfully</returns>
        public static bool UnZip(string fileToUnZip, string zipedFolder, string password)
        {
            bool result = true;
            FileStream fs = null;
            ZipInputStream zipStream = null;
            ZipEntry ent = null;
            string fileName;

            if (!File.Exists(fileToUnZip))
                return false;

            if (!Directory.Exists(zipedFolder))
                Directory.CreateDirectory(zipedFolder);

            try
            {
                zipStream = new ZipInputStream(File.OpenRead(fileToUnZip));
                if(!string.IsNullOrEmpty(password))
                {
                    zipStream.Password = password;
                }
                string rootPath = Path.GetFullPath(zipedFolder);
                if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    rootPath += Path.DirectorySeparatorChar;
                while ((ent = zipStream.GetNextEntry()) != null)
                {

                    if (!string.IsNullOrEmpty(ent.Name))
                    {
                        fileName = Path.Combine(zipedFolder, ent.Name);
                        fileName = fileName.Replace('/', Path.DirectorySeparatorChar);

                        string fullPath = Path.GetFullPath(fileName);
                        // Entries that resolve outside the destination, such as ../x.txt, are
                        // skipped without writing anything.
                        if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Directory entries end in '/', which has just become the platform
                        // separator, so they only need creating.
                        if (fileName.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            Directory.CreateDirectory(fileName);
                            continue;
                        }

                        // Parent folders are created here because an archive may list a file
                        // before its directory entry, or without one.
                        Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                        fs = File.Create(fileName);

                        int size = 2048;
                        byte[] data = new byte[size];
                        while (true)
                        {
                            // Read returns only the current entry's bytes and 0 at its end, so
                            // this loop copies exactly one entry in 2048-byte blocks.
                            size = zipStream.Read(data, 0, data.Length);
                            if (size > 0)
                                fs.Write(data, 0, size);
                            else
                                break;
                        }
                        fs.Close();
                        fs.Dispose();
                        fs = null;
                    }
                }
            }
            catch
            {
                // Any failure returns false but leaves the files already extracted in place.
                result = false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                if (zipStream != null)
                {
                    zipStream.Close();
                    zipStream.Dispose();
                }
                if (ent != null)
                {
                    ent = null;
                }
                GC.Collect();
                GC.Collect(1);
            }
            return result;
        }

        public static bool UnZip(string fileToUnZip, string zipedFolder)
        {
            return UnZip(fileToUnZip, zipedFolder, null);
        }


    }
}
