using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace TalleRia.Models
{
    /// <summary>
    /// A place files can be listed in, uploaded to and downloaded from.
    /// </summary>
    public interface IStorageProvider
    {
        string ProviderName { get; }

        Task<List<string>> ListFilesAsync(string pathOrBucket);

        Task UploadFileAsync(string destination, Stream fileStream);

        Task<Stream> DownloadFileAsync(string source);
    }
}
