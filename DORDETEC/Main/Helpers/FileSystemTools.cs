/*
 * Static file-system helpers that report sizes in bytes or whole megabytes, and copy or move a
 * directory tree. MoveDirectory calls CopyDirectory, and CopyDirectory calls the recursive
 * CopyAll. CopyAll passes a shared list by reference that records each target directory it had to
 * create. If a copy fails, CopyDirectory tries to delete those directories and any files it knows
 * were written, logs the failure and rethrows. A move deletes the source only after the whole copy
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.IO;

namespace DORDETEC.Main.Helpers
{
	public class FileSystemTools
	{
		static public long GetFileSizeInMB(FileInfo fi)
		{
			return GetFileSizeInMB(fi.Length);
		}
		static public long GetFileSizeInMB(long bytes)
		{
			// Integer division truncates, so 3,000,000 bytes gives 2, and anything under 1,048,576
			// bytes gives 0.
			return bytes / 0x100000; // 2^20
		}


		public static long GetOverallSize(string[] files)
		{
			
			List<string> lstfiles = new List<string>(files);
		    try
		    {
		        // If any path fails, for example a missing file whose Length throws, the whole
		        // total becomes 0, not a partial sum. An empty array also gives 0.
		        return lstfiles.Select(f => new FileInfo(f)).Sum(fi => fi.Length);
		    }
		    catch (Exception)
		    {
		        return 0;
		    }
		}

        public static void CopyDirectory(string sourceDirectory, string targetDirectory)
        {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);

            if (!diSource.Exists)
            {
                return;
            }

            DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);
            var success = new List<FileInfo>();
            var createdDirs = new List<DirectoryInfo>();
            try
            {
                // createdDirs is filled inside CopyAll as it goes, so it still holds the
                // directories created before an exception.
                success = CopyAll(diSource, diTarget, ref createdDirs);               
            }
            catch
            {
                try
                {
                    // Created directories are deleted recursively first, which also removes any
                    // files copied into them. The inner catch ignores cleanup errors so the
                    // original exception can still be rethrown.
                    foreach (DirectoryInfo dirInf in createdDirs)
                    {
                        if (dirInf.Exists)
                            dirInf.Delete(true);
                    }
                    foreach (FileInfo file in success)
                    {
                        if (file.Exists)
                            file.Delete();
                    }
                }
                catch { }
                DORDETEC.Windows.LogWindow.Log("CopyDirectory throws exception");
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        public static void MoveDirectory(string sourceDirectory, string targetDirectory)
        {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);

            if (!diSource.Exists)
            {
                return;
            }
            try
            {
                CopyDirectory(sourceDirectory, targetDirectory);
            }
            catch
            {
                DORDETEC.Windows.LogWindow.Log("CopyDirectory throws exception");
                throw;
            }
            try
            {
                // The source is deleted only after the full copy returned without error.
                diSource.Delete(true);
            }
            catch
            {
                try
                {
                    // If the message box shows, the exception is swallowed and the data stays in
                    // both places. The copy-back rollback runs only when showing the error itself
                    // throws.
                    MBox.Error(string.Format(Resources.ErrorDeletingAppdataDirectory, diSource));
                }
                catch
                {
                    try
                    {
                        // Copies the target back over the source, because a failed recursive
                        // delete may have already removed part of the source.
                        CopyDirectory(targetDirectory, sourceDirectory);
                    }
                    catch
                    {
                        DORDETEC.Windows.LogWindow.Log("Rollback directory move. All is bad");
                    }
                    throw;
                }
            }
        }
		/// <summary>
        /// Copies source directory to target directory with all files and subdirectories in it
		/// </summary>
        public static List<FileInfo> CopyAll(DirectoryInfo source, DirectoryInfo target, ref List<DirectoryInfo> createdDirs)
        {
            var retval = new List<FileInfo>();
            // Only a directory that did not exist before is recorded. Subdirectories made by
            // CreateSubdirectory already exist when the recursive call checks them, so they are
            // not added. They go away only through a recursive delete of a recorded ancestor.
            if (!System.IO.Directory.Exists(target.FullName))
            {
                var dirInf = System.IO.Directory.CreateDirectory(target.FullName);
                createdDirs.Add(dirInf);
            }            

            try
            {
                foreach (FileInfo fi in source.GetFiles())
                {
                    // Overwrite is true, so files already in the target are replaced. The returned
                    // FileInfo points at the new copy.
                    var writtenFile = fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                    retval.Add(writtenFile);
                }

                // Files are copied before subdirectories, so the walk is depth-first and the
                // result lists files in that order.
                foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                    DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                    retval.AddRange(CopyAll(diSourceSubDir, nextTargetSubDir, ref createdDirs));
                }
            }
            catch
            {
                // CopyDirectory gets no list of the files copied so far, so they are removed here.
                try { retval.ForEach(file => file.Delete()); } catch { }
                DORDETEC.Windows.LogWindow.Log("CopyAll throws exception");
                throw;
            }
            return retval;
        }

	}
}
