/*
 * Integration tests of DicomService's DIMSE side against the seeded archive. They cover the C-ECHO
 * connection, C-FIND at the patient, study, series and instance levels, and C-GET retrieval that
 * stores into S3 and posts to RabbitMQ. The tests also cover SendQueue for each list type. Each
 * test opens its own client through Archive.Connect and checks answers against the seed values.
 * Queue tests purge first, so that exactly one new message can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommonTypes;
using Newtonsoft.Json.Linq;
using Xunit;
using static DICOM.Tests.Archive;

namespace DICOM.Tests
{
    public class DicomJobsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test, but only the
        /// first call seeds.
        /// </summary>
        public DicomJobsTests() => Seed();

        [Fact]
        public async Task RegistersTheNodeAndEchoes()
        {
            Assert.NotNull(await Connect());
            // A successful connect also leaves the local node registered in the archive's modality
            // list.
            Assert.Contains("dicomsvc", await Get("/modalities"));

            Assert.Null(await Connect(port: 1));
            Assert.Null(await Connect(password: "wrong"));
        }

        [Fact]
        public async Task FindsPatients()
        {
            var client = await Connect();
            // Filtering on this run's PatientId makes exactly one match expected. The four fields
            // are compared with the seed values as one tuple.
            var patient = Assert.Single(await DicomService.SendCFindPatientsRequestAsync(client, PatientId, null));
            Assert.Equal((PatientId, "DOE^JANE", "F", "19800102"), (patient.PatientId, patient.PatientName, patient.PatientSex, patient.PatientBirthDate));

            // Patients from other runs may also be listed, so only containment is checked.
            Assert.Contains(PatientId, await DicomService.SendCFindAllPatientsRequestAsync(client));
        }

        [Fact]
        public async Task FindsStudies()
        {
            var client = await Connect();
            var study = Assert.Single(await DicomService.SendCFindStudyRequestAsync(PatientId, client));
            Assert.Equal((StudyUid, "20240305", "CHEST"), (study.StudyInstanceUid, study.StudyDate, study.StudyDescription));

            Assert.Contains(StudyUid, await DicomService.SendCFindAllStudyRequestAsync(client));
        }

        [Fact]
        public async Task FindsSeries()
        {
            var client = await Connect();
            var series = await DicomService.SendCFindSeriesRequestAsync(StudyUid, client);
            // The answers come in no fixed order, so they are sorted by SeriesNumber, and the
            // strings "1" and "2" sort as the numbers do.
            Assert.Equal([(SeriesUids[0], "1"), (SeriesUids[1], "2")], series.Select(s => (s.SeriesInstanceUid, s.SeriesNumber)).OrderBy(s => s.Item2));

            // An empty difference means every seeded series is among all series found. Extra
            // series from other runs do not matter.
            Assert.Empty(SeriesUids.Except(await DicomService.SendCFindAllSeriesRequestAsync(client)));
        }

        [Fact]
        public async Task FindsInstances()
        {
            var client = await Connect();
            var instance = Assert.Single(await DicomService.SendCFindInstanceRequestAsync(StudyUid, SeriesUids[1], client));
            Assert.Equal((InstanceUids[1], SopClassUid, "2", "OT"), (instance.SopInstanceUid, instance.SopClassUid, instance.InstanceNumber, instance.Modality));

            // The patient-scoped and study-scoped listings must each give exactly the two seeded
            // instances, all marked at instance level.
            foreach (var all in new[] { await DicomService.SendCFindAllInstancesRequestAsync(PatientId, client), await DicomService.SendCFindAllInstancesRequestInStudiesAsync(StudyUid, client) })
            {
                Assert.Equal(InstanceUids.OrderBy(u => u), all.Select(i => i.SopInstanceUid).OrderBy(u => u));
                Assert.All(all, i => Assert.Equal(DicomLevel.Instance, i.Level));
            }
        }

        [Fact]
        public async Task RetrievesAnInstanceIntoS3AndQueuesIt()
        {
            const string queue = Consts.ProducerQueueName.QueueRenriRiaSaveETLInstances;
            Purge(queue);
            var client = await Connect();
            await Connect(); // a later connection replaces the shared client; this retrieve still runs on the first
            // This retrieves the first instance under the name "Get" for user 12 and upload 6.
            await DicomService.SendCGetRequestAsync(client, "Get", 12, StudyUid, SeriesUids[0], InstanceUids[0], SopClassUid, 6, ETLType.Dicom);

            string key = Key("Get", 1);
            // Posting the S3 bytes back gives "AlreadyStored" with the seeded archive ID. That
            // shows the stored file is the same instance the archive holds.
            var stored = await Post("/instances", await S3Object(12, key));
            Assert.Equal(("AlreadyStored", InstanceIds[0]), ((string)stored["Status"], (string)stored["ID"]));
            var message = Assert.Single(Messages(queue));
            Assert.Equal((key, 12, 6, (int)ETLType.Dicom), ((string)message["File"]["Key"], (int)message["UserId"], (int)message["UploadId"], (int)message["Type"]));

            // An empty SOP class UID must leave nothing in S3 and nothing in the queue.
            await DicomService.SendCGetRequestAsync(client, "NoClass", 12, StudyUid, SeriesUids[0], InstanceUids[0], "", 6, ETLType.Dicom);
            Assert.Null(await S3Object(12, Key("NoClass", 1)));
            Assert.Empty(Messages(queue));

            // The archive learns that a file it sent could not be stored.
            var log = new StringWriter();
            var console = Console.Out;
            // DicomService writes the C-STORE response status to the console, so output is
            // captured here and restored in finally.
            Console.SetOut(log);
            try
            {
                await WithoutS3(() => DicomService.SendCGetRequestAsync(client, "Down", 12, StudyUid, SeriesUids[0], InstanceUids[0], SopClassUid, 6, ETLType.Dicom));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Response Status: ", log.ToString());
            // With S3 unreachable, the status sent back to the archive must be something other
            // than Success.
            Assert.DoesNotContain("Response Status: Success", log.ToString());
        }

        [Fact]
        public async Task QueuesFoundLists()
        {
            // The helper purges the queue, runs the send, and expects exactly one message in the
            // queue.
            async Task<JToken> Sent(string queue, System.Func<Task> send)
            {
                Purge(queue);
                await send();
                return Assert.Single(Messages(queue));
            }

            // Each list goes to the queue for the next level down: patients to RetrievedStudies,
            // studies to RetrievedSeries, series to RetrievedInstances, and instances to
            // SaveInstances. Each message is a JSON array, so [0] reads its first element.
            var patients = await Sent(Consts.ProducerQueueName.QueueRenriRiaRetrievedStudies, () => DicomService.SendQueue(new List<DicomPatient> { new() { PatientId = PatientId } }));
            Assert.Equal(PatientId, (string)patients[0]["PatientId"]);
            var studies = await Sent(Consts.ProducerQueueName.QueueRenriRiaRetrievedSeries, () => DicomService.SendQueue(new List<DicomStudy> { new() { StudyInstanceUid = StudyUid } }));
            Assert.Equal(StudyUid, (string)studies[0]["StudyInstanceUid"]);
            var series = await Sent(Consts.ProducerQueueName.QueueRenriRiaRetrievedInstances, () => DicomService.SendQueue(new List<DicomSeries> { new() { SeriesInstanceUid = SeriesUids[0] } }));
            Assert.Equal(SeriesUids[0], (string)series[0]["SeriesInstanceUid"]);
            var instances = await Sent(Consts.ProducerQueueName.QueueRenriRiaSaveInstances, () => DicomService.SendQueue(new List<DicomInstance> { new() { SopInstanceUid = InstanceUids[0] } }));
            Assert.Equal(InstanceUids[0], (string)instances[0]["SopInstanceUid"]);
        }
    }
}
