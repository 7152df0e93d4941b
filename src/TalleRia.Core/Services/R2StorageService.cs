/*
 * Wraps an S3 client that points at an account's R2 endpoint and exposes bucket and object
 * operations with simple results. Most methods turn failures into false or into partial data
 * instead of throwing. ListBucketsAsync, UploadFileAsync and UploadPausableFileAsync let
 * exceptions reach the caller, and CreateBucketAsync rethrows them. Success is judged from the
 * HTTP status code on the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using TalleRia.Models;

namespace TalleRia.Services
{
    public class R2StorageService
    {
        private readonly AmazonS3Client _s3Client;

        /// <summary>
        /// The account id and both keys are trimmed, so values pasted with stray spaces still work.
        /// The trimmed account id becomes the first host label of the default endpoint.
        /// </summary>
        public R2StorageService(string accountId, string accessKey, string secretKey)
        {
            var credentials = new BasicAWSCredentials(accessKey?.Trim(), secretKey?.Trim());
            var config = new AmazonS3Config
            {
                // AWS_ENDPOINT_URL_S3, when set, points the service at another S3-compatible server.
                ServiceURL = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3") ?? $"https://{accountId?.Trim()}.r2.cloudflarestorage.com"
            };
            _s3Client = new AmazonS3Client(credentials, config);
        }

        public async Task<List<S3Bucket>> ListBucketsAsync()
        {
            var response = await _s3Client.ListBucketsAsync();
            // AWSSDK.S3 4.x gives null rather than an empty list when there are no buckets.
            return response.Buckets ?? new List<S3Bucket>();
        }

        /// <summary>
        /// Pages with continuation tokens until IsTruncated is no longer true. Any exception, on
        /// the first page or a later one, returns the objects gathered so far. An empty result can
        /// therefore mean an empty bucket or a failed first call.
        /// </summary>
        public async Task<List<S3Object>> ListObjectsAsync(string bucketName)
        {
            var allObjects = new List<S3Object>();
            try
            {
                var request = new ListObjectsV2Request
                {
                    BucketName = bucketName
                };

                ListObjectsV2Response response;
                do
                {
                    response = await _s3Client.ListObjectsV2Async(request);
                    allObjects.AddRange(response.S3Objects);
                    request.ContinuationToken = response.NextContinuationToken;
                } while (response.IsTruncated == true);

                return allObjects;
            }
            catch (Exception)
            {
                // Return whatever items were retrieved before an error to build a partial directory tree.
                return allObjects;
            }
        }

        /// <summary>
        /// Returns true only for HTTP 200; any other status gives false. Exceptions are passed on
        /// to the caller.
        /// </summary>
        public async Task<bool> CreateBucketAsync(string bucketName)
        {
            try
            {
                var request = new PutBucketRequest
                {
                    BucketName = bucketName
                };
                var response = await _s3Client.PutBucketAsync(request);
                return response.HttpStatusCode == HttpStatusCode.OK;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Setting FilePath makes the SDK open and read the file itself. The result is true only
        /// for HTTP 200.
        /// </summary>
        public async Task<bool> UploadFileAsync(string bucketName, string key, string filePath)
        {
            var request = new PutObjectRequest
            {
                BucketName = bucketName,
                Key = key,
                FilePath = filePath,
                DisablePayloadSigning = true // Crucial for Cloudflare R2 strict streaming signature compliance
            };

            var response = await _s3Client.PutObjectAsync(request);
            return response.HttpStatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// The file stream is wrapped in a PausableStream built from pauseEventName and
        /// initialState. AutoCloseStream tells the SDK to close that stream once the request is
        /// done.
        /// </summary>
        public async Task<bool> UploadPausableFileAsync(string bucketName, string key, string filePath, string pauseEventName, bool initialState = true)
        {
            var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var pausableStream = new PausableStream(fileStream, pauseEventName, initialState);
            
            var request = new PutObjectRequest
            {
                BucketName = bucketName,
                Key = key,
                InputStream = pausableStream,
                AutoCloseStream = true,
                DisablePayloadSigning = true
            };

            var response = await _s3Client.PutObjectAsync(request);
            return response.HttpStatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Either 204 or 200 counts as a successful delete; any exception gives false.
        /// </summary>
        public async Task<bool> DeleteObjectAsync(string bucketName, string key)
        {
            try
            {
                var request = new DeleteObjectRequest
                {
                    BucketName = bucketName,
                    Key = key
                };
                var response = await _s3Client.DeleteObjectAsync(request);
                return response.HttpStatusCode == HttpStatusCode.NoContent || response.HttpStatusCode == HttpStatusCode.OK;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the object's metadata can be read and its ContentLength matches
        /// expectedSize exactly, so a 1,024-byte object checked against 1,000 gives false. A 404
        /// and every other error also give false, so a network failure looks the same as a missing
        /// object.
        /// </summary>
        public async Task<bool> ObjectExistsAsync(string bucketName, string key, long expectedSize)
        {
            try
            {
                var request = new GetObjectMetadataRequest
                {
                    BucketName = bucketName,
                    Key = key
                };
                var response = await _s3Client.GetObjectMetadataAsync(request);
                return response.ContentLength == expectedSize;
            }
            catch (AmazonS3Exception s3Ex) when (s3Ex.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the body to downloadPath with append set to false, so an existing file is
        /// replaced. The response is disposed after the write, and any exception gives false.
        /// </summary>
        public async Task<bool> DownloadObjectAsync(string bucketName, string key, string downloadPath)
        {
            try
            {
                var request = new GetObjectRequest
                {
                    BucketName = bucketName,
                    Key = key
                };
                using (var response = await _s3Client.GetObjectAsync(request))
                {
                    await response.WriteResponseStreamToFileAsync(downloadPath, false, CancellationToken.None);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same rule as DeleteObjectAsync: 204 or 200 means success, and any exception
        /// gives false.
        /// </summary>
        public async Task<bool> DeleteBucketAsync(string bucketName)
        {
            try
            {
                var request = new DeleteBucketRequest
                {
                    BucketName = bucketName
                };
                var response = await _s3Client.DeleteBucketAsync(request);
                return response.HttpStatusCode == HttpStatusCode.NoContent || response.HttpStatusCode == HttpStatusCode.OK;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
