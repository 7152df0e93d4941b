/*
 * Implements the storage interface over the local file system, where each bucket-or-key string is
 * a plain directory or file path. All the work runs synchronously, and results are wrapped in
 * completed tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TalleRia.Models
{
    public class LocalDriveProvider : IStorageProvider
    {
        public string ProviderName => "Local Drive";

        public Task<List<string>> ListFilesAsync(string pathOrBucket)
        {
            if (!Directory.Exists(pathOrBucket))
            {
                throw new DirectoryNotFoundException($"The directory '{pathOrBucket}' does not exist.");
            }

            // Returns full paths for files in the folder and in every subfolder under it.
            var files = Directory.GetFiles(pathOrBucket, "*.*", SearchOption.AllDirectories);
            return Task.FromResult(files.ToList());
        }

        /// <summary>
        /// Creates any missing parent folders first. FileMode.Create replaces an existing file, and
        /// the input stream is copied from its current position and left open.
        /// </summary>
        public async Task UploadFileAsync(string destinationPath, Stream fileStream)
        {
            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var fileStreamOutput = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
            {
                await fileStream.CopyToAsync(fileStreamOutput);
            }
        }

        public Task<Stream> DownloadFileAsync(string sourcePath)
        {
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException($"The file '{sourcePath}' does not exist.");
            }

            // FileShare.Read lets other readers open the same file while this stream is open; the
            // caller disposes it.
            Stream stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Task.FromResult(stream);
        }
    }
}
