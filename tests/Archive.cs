/*
 * Shared fixtures for the integration tests. An HTTP client with Basic credentials reaches the
 * archive's REST API on port 8042, and a lazily run seed puts one freshly identified patient into
 * the archive. Other helpers open the DICOM link through DicomService, read stored objects back
 * from S3, and drain RabbitMQ queues. The seed values, UIDs and S3 key layout are what the tests
 * later assert against. Settings is static and shared, so WithoutS3 swaps its S3 URL only for the
 * length of one call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using CommonTypes;
using DICOM;
using FellowOakDicom.Network.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;

// DicomService keeps a static client, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DICOM.Tests
{
    // The services started by services/start, and one patient seeded into the archive for this run:
    // one study with two series of one instance each.
    public static class Archive
    {
        public const string Api = "http://localhost:8042";
        public const string User = "orthanc";
        public const string Password = "orthanc";
        /// <summary>
        /// The header is built once: "Basic " followed by the Base64 of the ASCII "user:password",
        /// and it is sent on every request.
        /// </summary>
        public static readonly HttpClient Http = new() { DefaultRequestHeaders = { Authorization = new("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(User + ":" + Password))) } };

        /// <summary>
        /// This is "P-" plus the first 12 hex digits of a new GUID, 14 characters in all. It is new
        /// for each test process, so a query filtered on it matches only this run's seeded data.
        /// </summary>
        public static readonly string PatientId = "P-" + Guid.NewGuid().ToString("N")[..12];
        public static readonly string StudyUid = NewUid();
        public static readonly string[] SeriesUids = [NewUid(), NewUid()];
        public static readonly string[] InstanceUids = [NewUid(), NewUid()];
        public const string SopClassUid = "1.2.840.10008.5.1.4.1.1.7";
        public static string[] InstanceIds { get; private set; }

        /// <summary>
        /// The 16 GUID bytes are read as one unsigned integer and written in decimal under the 2.25
        /// root. That is at most 39 digits, so a UID is at most 44 characters.
        /// </summary>
        private static string NewUid() => "2.25." + new BigInteger(Guid.NewGuid().ToByteArray(), isUnsigned: true);

        // Each test class calls this from its constructor; the first call seeds.
        public static void Seed() => InstanceIds ??= Task.Run(SeedAsync).GetAwaiter().GetResult();

        private static async Task<string[]> SeedAsync()
        {
            var ids = new string[2];
            // Instance i goes into series i, and both share one study and one patient. For
            // example, i = 1 uses SeriesUids[1], SeriesNumber "2" and InstanceNumber "2".
            for (int i = 0; i < 2; i++)
            {
                var tags = new Dictionary<string, object>
                {
                    ["PatientID"] = PatientId, ["PatientName"] = "DOE^JANE", ["PatientSex"] = "F", ["PatientBirthDate"] = "19800102",
                    ["StudyInstanceUID"] = StudyUid, ["StudyDate"] = "20240305", ["StudyDescription"] = "CHEST",
                    ["SeriesInstanceUID"] = SeriesUids[i], ["SeriesNumber"] = (i + 1).ToString(), ["Modality"] = "OT",
                    ["SOPInstanceUID"] = InstanceUids[i], ["SOPClassUID"] = SopClassUid, ["InstanceNumber"] = (i + 1).ToString(),
                    ["ProcedureCodeSequence"] = new[] { new { CodeValue = "C1", CodeMeaning = "CHEST XR" } }
                };
                var answer = await Post("/tools/create-dicom", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Tags = tags, Force = true })));
                // "ID" is the archive's own identifier for the new instance, not its
                // SOPInstanceUID. The REST tests use it in /instances/{id} paths.
                ids[i] = (string)answer["ID"];
            }

            return ids;
        }

        public static async Task<JObject> Post(string path, byte[] body)
        {
            var response = await Http.PostAsync(Api + path, new ByteArrayContent(body));
            // Any non-2xx answer throws here, so a failed seed fails the test instead of leaving
            // InstanceIds with nulls.
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        public static async Task<string> Get(string path) => await Http.GetStringAsync(Api + path);

        /// <summary>
        /// The archive is reached at port 4242 with AE title ORTHANC, and this side presents itself
        /// as "dicomsvc" at port 11112 with AE title DICOMSVC. The tests read a null result as a
        /// failed echo.
        /// </summary>
        public static Task<IDicomClient> Connect(int port = 4242, string password = Password) =>
            DicomService.SendCEchoRequestAsync(User, password, "127.0.0.1", port, "ORTHANC", "dicomsvc", "127.0.0.1", 11112, "DICOMSVC", Api);

        /// <summary>
        /// instanceNumber is 1-based and also picks the series, since each series holds one
        /// instance. Key("Get", 1) gives
        /// "Get/Patient-{PatientId}/Study-{StudyUid}/Series-{SeriesUids[0]}/InstanceNumber-1.dcm".
        /// </summary>
        public static string Key(string name, int instanceNumber) =>
            $"{name}/Patient-{PatientId}/Study-{StudyUid}/Series-{SeriesUids[instanceNumber - 1]}/InstanceNumber-{instanceNumber}.dcm";

        public static async Task<byte[]> S3Object(int userId, string key)
        {
            // Path style puts the bucket name in the URL path rather than the host name.
            var config = new AmazonS3Config { ServiceURL = Settings.S3ServiceUrl, ForcePathStyle = true };
            using var client = new AmazonS3Client(new BasicAWSCredentials(Settings.S3AccessKey, Settings.S3SecretKey), config);
            try
            {
                // Each user has its own bucket, and the key is prefixed with the user ID.
                // S3Object(12, k) reads "12/k" from bucket dicom-user-12.
                using var response = await client.GetObjectAsync($"dicom-user-{userId}", userId + "/" + key);
                using var bytes = new System.IO.MemoryStream();
                await response.ResponseStream.CopyToAsync(bytes);
                return bytes.ToArray();
            }
            catch (AmazonS3Exception)
            {
                // Any S3 error, including a missing key or bucket, gives null. The tests use
                // Assert.Null to mean nothing was stored.
                return null;
            }
        }

        // Runs a call while S3 is out of reach, as when the storage service is down.
        public static async Task WithoutS3(Func<Task> call)
        {
            string url = Settings.S3ServiceUrl;
            Settings.S3ServiceUrl = "http://127.0.0.1:1";
            try
            {
                await call();
            }
            finally
            {
                // This is restored in finally so a throwing call cannot leave the shared Settings
                // pointing at the dead port.
                Settings.S3ServiceUrl = url;
            }
        }

        // Empties a queue before a test sends to it.
        public static void Purge(string queue) => WithChannel(queue, channel => channel.QueuePurge(queue));

        // The messages waiting in a queue, taken off it.
        public static List<JToken> Messages(string queue)
        {
            var messages = new List<JToken>();
            WithChannel(queue, channel =>
            {
                // With autoAck true, each BasicGet takes a message off the queue for good. The
                // loop stops at the first null, when the queue is empty, and each body is parsed
                // as UTF-8 JSON.
                for (var result = channel.BasicGet(queue, true); result != null; result = channel.BasicGet(queue, true))
                {
                    messages.Add(JToken.Parse(Encoding.UTF8.GetString(result.Body.ToArray())));
                }
            });
            return messages;
        }

        private static void WithChannel(string queue, Action<IModel> action)
        {
            using var connection = new ConnectionFactory { HostName = Settings.RabbitMqHost }.CreateConnection();
            using var channel = connection.CreateModel();
            // The queue is declared first, so purging or reading it works even before any producer
            // has created it.
            channel.QueueDeclare(queue: queue, durable: true, exclusive: false, autoDelete: false);
            action(channel);
        }
    }
}
