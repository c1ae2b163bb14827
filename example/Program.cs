// The library's one short example, run as its host program would use it against the services that
// services/start brings up: dotnet run --project example -- <patientId>
using System;
using System.Linq;
using CommonTypes;
using DICOM;

if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <patientId>");
    return;
}

string patientId = args[0];
const string api = "http://localhost:8042";
const int userId = 1, uploadId = 1;

// 1. Register this node on the archive and echo.
var client = await DicomService.SendCEchoRequestAsync("orthanc", "orthanc", "127.0.0.1", 4242, "ORTHANC", "example", "127.0.0.1", 11112, "EXAMPLE", api);
Console.WriteLine(client == null ? "Could not connect to the archive" : "Connected: this node is registered and the echo went through");
if (client == null)
{
    return;
}

// 2. and 3. Find the patient and all below it over DICOM, queue each list, retrieve each instance into S3.
var patients = await DicomService.SendCFindPatientsRequestAsync(client, patientId, null);
if (patients == null || patients.Count == 0)
{
    Console.WriteLine($"Nothing was found for patient {patientId}");
    return;
}

patients.ForEach(p => Console.WriteLine($"Patient {p.PatientId}: {p.PatientName}, {p.PatientSex}, born {p.PatientBirthDate}"));
await DicomService.SendQueue(patients);

var studies = await DicomService.SendCFindStudyRequestAsync(patientId, client) ?? [];
await DicomService.SendQueue(studies);
foreach (var study in studies)
{
    Console.WriteLine($"  Study {study.StudyInstanceUid}: {study.StudyDate} {study.StudyDescription}");
    var series = await DicomService.SendCFindSeriesRequestAsync(study.StudyInstanceUid, client) ?? [];
    await DicomService.SendQueue(series);
    foreach (var serie in series)
    {
        Console.WriteLine($"    Series {serie.SeriesInstanceUid}: number {serie.SeriesNumber}");
        var instances = await DicomService.SendCFindInstanceRequestAsync(study.StudyInstanceUid, serie.SeriesInstanceUid, client) ?? [];
        await DicomService.SendQueue(instances);
        foreach (var instance in instances)
        {
            Console.WriteLine($"      Instance {instance.SopInstanceUid}: number {instance.InstanceNumber}, {instance.Modality}; retrieving it into S3");
            await DicomService.SendCGetRequestAsync(client, "Example", userId, study.StudyInstanceUid, serie.SeriesInstanceUid, instance.SopInstanceUid, instance.SopClassUid, uploadId, ETLType.Dicom);
        }
    }
}

// 4. Find the same patient over REST and count its instances by the archive's own id.
var restPatient = (await DicomService.LoadPatients("orthanc", "orthanc", api))?.FirstOrDefault(p => p.PatientId == patientId);
if (restPatient != null)
{
    int count = await DicomService.CountAllInstancesInPatient("orthanc", "orthanc", api, restPatient.Id);
    Console.WriteLine($"Over REST: patient {patientId} is {restPatient.Id} on the archive, with {count} instances");
}
