/*
 * Builds S3 object keys and per-user bucket names, and uploads a local file to an S3-compatible
 * store whose endpoint and credentials come from Settings. UploadFileAsync creates the bucket on
 * first use and reports any failure, whether thrown or shown by the response status, as false.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using CommonTypes;
using BucketType = CommonTypes.BucketType;

namespace CommonLibs
{
    /// <summary>
    /// JoinPaths strips every trailing slash of a and every leading slash of b, so "studies//" and
    /// "/x.dcm" give "studies/x.dcm"; an empty a gives a key that starts with "/".
    /// </summary>
    public static class StringLibs
    {
        // Joins object-key parts with "/".
        public static string JoinPaths(string a, string b) => a.TrimEnd('/') + "/" + b.TrimStart('/');
    }
}

namespace CommonLibs.Services
{
    public static class S3
    {
        // Each user has one bucket a type, for example "dicom-user-42".
        public static string GetBucketName(int userId, BucketType type) => $"{type}-user-{userId}".ToLowerInvariant();

        public static async Task<bool> UploadFileAsync(string bucketName, string key, string filePath, string fileName)
        {
            try
            {
                // ForcePathStyle sends requests to ServiceURL/bucket instead of to a bucket
                // sub-domain of the host.
                var config = new AmazonS3Config { ServiceURL = Settings.S3ServiceUrl, ForcePathStyle = true };
                using var client = new AmazonS3Client(new BasicAWSCredentials(Settings.S3AccessKey, Settings.S3SecretKey), config);
                if (!await AmazonS3Util.DoesS3BucketExistV2Async(client, bucketName))
                {
                    await client.PutBucketAsync(bucketName);
                }

                var request = new PutObjectRequest { BucketName = bucketName, Key = key, FilePath = filePath };
                request.Headers.ContentDisposition = $"attachment; filename=\"{fileName}\"";
                var response = await client.PutObjectAsync(request);

                return response.HttpStatusCode == HttpStatusCode.OK;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Upload to S3 failed: " + ex.Message);
                return false;
            }
        }
    }
}
