/*
 * Adapts an injected S3 client to IStorageProvider, so callers name an object with a single
 * "bucket/key" string. Listing pages through ListObjectsV2 and collects only the keys. Uploads go
 * through TransferUtility, and downloads return the response body stream.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace TalleRia.Models
{
    public class CloudflareR2Provider : IStorageProvider
    {
        private readonly IAmazonS3 _s3Client;

        public CloudflareR2Provider(IAmazonS3 s3Client)
        {
            _s3Client = s3Client;
        }

        public string ProviderName => "Cloudflare R2";

        /// <summary>
        /// Loops while IsTruncated is true and passes NextContinuationToken into the next request,
        /// so a bucket with 2,500 keys takes three calls at the usual 1,000 keys per page.
        /// </summary>
        public async Task<List<string>> ListFilesAsync(string bucketName)
        {
            var files = new List<string>();
            var request = new ListObjectsV2Request
            {
                BucketName = bucketName
            };

            ListObjectsV2Response response;
            do
            {
                response = await _s3Client.ListObjectsV2Async(request);
                // AWSSDK.S3 4.x gives null rather than an empty list for an empty bucket.
                foreach (var item in response.S3Objects ?? new List<S3Object>())
                {
                    files.Add(item.Key);
                }
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated == true);

            return files;
        }

        public async Task UploadFileAsync(string bucketAndKey, Stream fileStream)
        {
            // Splitting at the first slash only keeps any later slashes in the key:
            // "photos/trip/a.jpg" gives bucket "photos" and key "trip/a.jpg". With no slash at
            // all, the key becomes "uploaded_file".
            var parts = bucketAndKey.Split(new[] { '/' }, 2);
            var bucketName = parts[0];
            var key = parts.Length > 1 ? parts[1] : "uploaded_file";

            var transferUtility = new TransferUtility(_s3Client);
            await transferUtility.UploadAsync(fileStream, bucketName, key);
        }

        public async Task<Stream> DownloadFileAsync(string bucketAndKey)
        {
            var parts = bucketAndKey.Split(new[] { '/' }, 2);
            var bucketName = parts[0];
            // With no slash the key is empty, so the request names only the bucket.
            var key = parts.Length > 1 ? parts[1] : string.Empty;

            var request = new GetObjectRequest
            {
                BucketName = bucketName,
                Key = key
            };

            var response = await _s3Client.GetObjectAsync(request);
            // The caller reads the returned body stream and disposes it.
            return response.ResponseStream;
        }
    }
}
