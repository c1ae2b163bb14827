/*
 * Tests of DicomService's calls to the archive's REST API. They cover checking the link, adding
 * and removing a modality, and walking the seeded patient down to its instances. Each level is
 * loaded with the archive ID that the level above returned. Counting and listing instances are
 * tested, and so is importing one instance into S3 with a queue message. The failure paths checked
 * are an unreachable archive or S3, an unknown ID, and a key that climbs out of its folder.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonTypes;
using Newtonsoft.Json.Linq;
using Xunit;
using static DICOM.Tests.Archive;

namespace DICOM.Tests
{
    public class RestJobsTests
    {
        /// <summary>
        /// This seeds on the first test only, the same as in the DICOM tests.
        /// </summary>
        public RestJobsTests() => Seed();

        [Fact]
        public async Task VerifiesTheLinkAndRemovesTheNode()
        {
            Assert.True(await DicomService.VerifyConnection(User, Password, Api));
            // An address with no listener gives false, not an exception.
            Assert.False(await DicomService.VerifyConnection(User, Password, "http://127.0.0.1:1"));

            Assert.True(await DicomService.AddModality(User, Password, Api, "removeme", "127.0.0.1", 11113, "REMOVEME"));
            // Adding and deleting the modality are each confirmed through the archive's
            // /modalities listing.
            Assert.Contains("removeme", await Get("/modalities"));
            Assert.True(await DicomService.DeleteDicomConnection(User, Password, "removeme", Api));
            Assert.DoesNotContain("removeme", await Get("/modalities"));
        }

        [Fact]
        public async Task BrowsesPatientStudiesSeriesAndInstances()
        {
            // Other runs may have left patients behind, so this one is picked by its PatientId.
            // Its archive Id feeds LoadStudies.
            var patient = (await DicomService.LoadPatients(User, Password, Api)).Single(p => p.PatientId == PatientId);
            Assert.Equal(("DOE^JANE", "F", "19800102", DicomLevel.Patients), (patient.PatientName, patient.PatientSex, patient.PatientBirthDate, patient.Level));

            var study = Assert.Single(await DicomService.LoadStudies(User, Password, Api, patient.Id));
            Assert.Equal((StudyUid, PatientId, "CHEST"), (study.StudyInstanceUid, study.PatientId, study.StudyDescription));

            var series = await DicomService.LoadSeries(User, Password, Api, study.Id);
            var first = series.Single(s => s.SeriesInstanceUid == SeriesUids[0]);
            Assert.Equal("1", first.SeriesNumber);

            var instance = Assert.Single(await DicomService.LoadInstances(User, Password, Api, first.Id));
            Assert.Equal((InstanceUids[0], "1", DicomLevel.Instance), (instance.SopInstanceUid, instance.InstanceNumber, instance.Level));

            // An unknown patient ID gives null rather than an empty list.
            Assert.Null(await DicomService.LoadStudies(User, Password, Api, "no-such-patient"));
        }

        [Fact]
        public async Task CountsAndListsThePatientsInstances()
        {
            string patientArchiveId = (await DicomService.LoadPatients(User, Password, Api)).Single(p => p.PatientId == PatientId).Id;

            // This patient holds exactly two instances. The archive-wide count is only a lower
            // bound, since other data may be present.
            Assert.Equal(2, await DicomService.CountAllInstancesInPatient(User, Password, Api, patientArchiveId));
            Assert.True(await DicomService.GetInstanceCountAsync(User, Password, Api) >= 2);
            var instances = await DicomService.AllInstancesInPatient(User, Password, Api, patientArchiveId);
            Assert.Equal(InstanceUids.OrderBy(u => u), instances.Select(i => i.SopInstanceUid).OrderBy(u => u));
        }

        [Fact]
        public async Task ImportsAnInstanceIntoS3AndQueuesIt()
        {
            const string queue = Consts.ProducerQueueName.QueueRenriRiaSaveETLInstances;
            Purge(queue);
            // This imports archive instance InstanceIds[0], number "1", under the name "Rest" for
            // user 11 and upload 5.
            Assert.True(await DicomService.DownloadInstance(User, Password, Api, PatientId, StudyUid, SeriesUids[0], InstanceIds[0], "1", "Rest", 11, 5, ETLType.Dicom));

            string key = Key("Rest", 1);
            // The S3 object must be byte for byte the file the archive serves for that instance.
            Assert.Equal(await Http.GetByteArrayAsync(Api + "/instances/" + InstanceIds[0] + "/file"), await S3Object(11, key));
            var message = Assert.Single(Messages(queue));
            // The message's file name is the last segment of the key.
            Assert.Equal((key, "InstanceNumber-1.dcm", 11, 5), ((string)message["File"]["Key"], (string)message["File"]["Name"], (int)message["UserId"], (int)message["UploadId"]));

            // When the S3 upload fails, the import reports false and queues nothing.
            await WithoutS3(async () => Assert.False(await DicomService.DownloadInstance(User, Password, Api, PatientId, StudyUid, SeriesUids[0], InstanceIds[0], "1", "Down", 11, 5, ETLType.Dicom)));
            Assert.Empty(Messages(queue));
            Assert.False(await DicomService.DownloadInstance(User, Password, Api, PatientId, StudyUid, SeriesUids[0], "no-such-instance", "1", "Rest", 11, 5, ETLType.Dicom));
            // A key with ".." segments is refused. No file appears above the temp directory, and
            // no S3 object appears under that key.
            Assert.False(await DicomService.UploadInstanceToS3(11, "a/../../x", "x", [1, 2, 3]));
            Assert.False(File.Exists(Path.GetFullPath(Path.Combine(Path.GetTempPath(), "..", "x"))));
            Assert.Null(await S3Object(11, "a/../../x"));
        }
    }
}
