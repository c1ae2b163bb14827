/*
 * Holds the settings, queue names, enums and data classes shared by the DICOM, S3 and RabbitMQ
 * code. Settings are mutable static fields that the S3 upload and the RabbitMQ producer read on
 * each call, so a value changed between calls applies to the next one. DicomData maps one resource
 * of the archive's REST answer onto the DICOM classes: each CopyTo fills Id from the archive's ID,
 * copies the tags it knows by name and stamps the matching DicomLevel.
 */
using System.Collections.Generic;

namespace CommonTypes
{
    // The host program may set these before its first call; they default to this machine's services.
    public static class Settings
    {
        public static bool DICOMTLS = false;
        public static string S3ServiceUrl = "http://localhost:5000";
        public static string S3AccessKey = "test";
        public static string S3SecretKey = "test";
        /// <summary>
        /// RabbitMQ's default guest account, which the broker by default accepts only on
        /// connections from localhost, so a remote broker needs other credentials.
        /// </summary>
        public static string RabbitMqHost = "localhost";
        public static string RabbitMqUser = "guest";
        public static string RabbitMqPassword = "guest";
    }

    public static class Consts
    {
        /// <summary>
        /// RabitMQProducer publishes to the default exchange with the queue name as routing key, so
        /// each of these strings is both the queue's name and its address.
        /// </summary>
        public static class ProducerQueueName
        {
            public const string QueueRenriRiaSaveETLInstances = "renri-ria-save-etl-instances";
            public const string QueueRenriRiaSaveInstances = "renri-ria-save-instances";
            public const string QueueRenriRiaRetrievedStudies = "renri-ria-retrieved-studies";
            public const string QueueRenriRiaRetrievedSeries = "renri-ria-retrieved-series";
            public const string QueueRenriRiaRetrievedInstances = "renri-ria-retrieved-instances";
        }
    }

    /// <summary>
    /// A new QueueDicomFileETL starts as Success, the zero value. Newtonsoft writes enums as
    /// numbers by default, so reordering the members of this or the other enums changes the numbers
    /// in messages sent through RabitMQProducer.
    /// </summary>
    public enum DicomUploadStatus
    {
        Success,
        Error
    }

    public enum ETLType
    {
        Dicom
    }

    /// <summary>
    /// The member name becomes the bucket-name prefix through ToString and ToLowerInvariant, so
    /// DICOM and user 42 give "dicom-user-42"; renaming the member sends uploads to other buckets.
    /// </summary>
    public enum BucketType
    {
        DICOM
    }

    public enum DicomLevel
    {
        Patients,
        Study,
        Series,
        Instance
    }

    public class FileETL
    {
        public string Key { get; set; }
        public long SizeBytes { get; set; }
        public string Name { get; set; }
        public string FileExtention { get; set; }
    }

    public class QueueDicomFileETL
    {
        public FileETL File { get; set; }
        public DicomUploadStatus Status { get; set; }
        public int UserId { get; set; }
        public int UploadId { get; set; }
        public ETLType Type { get; set; }
    }

    // Id is the archive's own id of the resource; the other properties are its DICOM tags.
    public class DicomPatient
    {
        public string Id { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string PatientSex { get; set; }
        /// <summary>
        /// Dates stay as the archive's text, for example a DA value like 19700101 in YYYYMMDD form,
        /// and are not parsed.
        /// </summary>
        public string PatientBirthDate { get; set; }
        public DicomLevel Level { get; set; }
    }

    public class DicomStudy
    {
        public string Id { get; set; }
        public string StudyInstanceUid { get; set; }
        public string PatientId { get; set; }
        public string StudyDate { get; set; }
        public string StudyDescription { get; set; }
        public DicomLevel Level { get; set; }
    }

    public class DicomSeries
    {
        public string Id { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SeriesNumber { get; set; }
        public DicomLevel Level { get; set; }
    }

    public class DicomInstance
    {
        public string Id { get; set; }
        public string SopInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string Modality { get; set; }
        public string SopClassUid { get; set; }
        public string InstanceNumber { get; set; }
        public DicomLevel Level { get; set; }
    }

    // One resource of the archive's expanded REST answer (for example GET /patients?expand).
    public class DicomData
    {
        public string ID { get; set; }
        /// <summary>
        /// Both dictionaries start empty, so when the JSON leaves one out a lookup in it finds
        /// nothing.
        /// </summary>
        public Dictionary<string, string> MainDicomTags { get; set; } = [];
        public Dictionary<string, string> PatientMainDicomTags { get; set; } = [];

        /// <summary>
        /// Looks in the resource's own tags first, then in the patient tags the archive repeats on
        /// lower levels; a study whose PatientID sits only under PatientMainDicomTags still gets
        /// it, and a tag found in neither gives null.
        /// </summary>
        private string Tag(string name) => MainDicomTags.GetValueOrDefault(name) ?? PatientMainDicomTags.GetValueOrDefault(name);

        /// <summary>
        /// Overwrites every property it maps, so a tag absent from the answer sets its property to
        /// null rather than keeping an earlier value.
        /// </summary>
        public void CopyTo(DicomPatient patient)
        {
            patient.Id = ID;
            patient.PatientId = Tag("PatientID");
            patient.PatientName = Tag("PatientName");
            patient.PatientSex = Tag("PatientSex");
            patient.PatientBirthDate = Tag("PatientBirthDate");
            patient.Level = DicomLevel.Patients;
        }

        public void CopyTo(DicomStudy study)
        {
            study.Id = ID;
            study.StudyInstanceUid = Tag("StudyInstanceUID");
            study.PatientId = Tag("PatientID");
            study.StudyDate = Tag("StudyDate");
            study.StudyDescription = Tag("StudyDescription");
            study.Level = DicomLevel.Study;
        }

        public void CopyTo(DicomSeries series)
        {
            series.Id = ID;
            series.SeriesInstanceUid = Tag("SeriesInstanceUID");
            series.SeriesNumber = Tag("SeriesNumber");
            series.Level = DicomLevel.Series;
        }

        public void CopyTo(DicomInstance instance)
        {
            instance.Id = ID;
            instance.SopInstanceUid = Tag("SOPInstanceUID");
            instance.SeriesInstanceUid = Tag("SeriesInstanceUID");
            instance.Modality = Tag("Modality");
            instance.SopClassUid = Tag("SOPClassUID");
            instance.InstanceNumber = Tag("InstanceNumber");
            instance.Level = DicomLevel.Instance;
        }
    }
}
