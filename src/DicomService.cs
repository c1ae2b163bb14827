/*
 * Connects a DICOM archive to object storage and a message queue in two ways. Over DICOM
 * networking, the echo call builds a client that runs C-FIND queries at patient, study, series and
 * image level, and C-GET retrievals. The instances of a C-GET come back as C-STORE sub-operations,
 * which the callback installed on that same client handles. Over the archive's HTTP API with Basic
 * authentication, other methods register or delete a modality, list resources level by level and
 * download single instance files. Both retrieval routes write each instance to a temporary file,
 * pass it to S3.UploadFileAsync under a key prefixed with the user id, and publish a FileETL
 * message when that succeeds. Query callbacks fill lists while SendAsync runs, so a list is
 * complete only after SendAsync returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using RabbitMq;
using CommonTypes;
using Consts = CommonTypes.Consts;
using System.Threading;
using System.Net;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using static CommonTypes.Settings;
using Task = System.Threading.Tasks.Task;
using CommonLibs;
using CommonLibs.Services;

namespace DICOM
{
    /// <summary>
    /// Every member is static, so the client field and the C-STORE handler setup are shared by all
    /// callers in the process.
    /// </summary>
    public class DicomService
    {
        private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(10);
        private static List<FileETL> dicomFileETLs = [];
        /// <summary>
        /// SendCEchoRequestAsync sets this field each time it runs. The query and retrieve methods
        /// take a parameter named DicomClient, which shadows this field inside their bodies, so
        /// they never read it directly.
        /// </summary>
        public static IDicomClient DicomClient;

        /// <summary>
        /// Captures name, userId, uploadId and type in the callback. Every instance that later
        /// arrives on this client is filed and queued under those values until another call
        /// installs a new handler. The try only guards the assignment; an exception thrown later
        /// inside the callback does not reach this catch.
        /// </summary>
        public static async void SetupCStoreRequestHandler(IDicomClient dicomClient, string name, int userId, int uploadId, ETLType type)
        {
            try
            {
                // The handler goes on the client that sends the retrieve. It replaces any handler
                // set earlier on that client, so retrievals that overlap on one client share
                // whichever handler was installed last.
                dicomClient.OnCStoreRequest = async (DicomCStoreRequest request) =>
                {
                    Console.WriteLine($"Received C-STORE request for SOP Instance UID: {request.SOPInstanceUID}");
                    
                    // Without a dataset there is nothing to save, so the request goes to the error
                    // branch below.
                    if (request.Dataset != null)
                    {
                        // Wrapping the dataset in a DicomFile lets the upload step save it to disk
                        // as a DICOM file.
                        DicomFile dicomFile = new DicomFile(request.Dataset);

                        var instanceNumber = request.Dataset.GetString(DicomTag.InstanceNumber);
                        // The file name depends only on InstanceNumber: instance number 7 gives
                        // InstanceNumber-7.dcm. Two instances of one series with the same number
                        // therefore map to the same key.
                        var fileName = "InstanceNumber-" + instanceNumber + ".dcm";

                        // For name scan, patient P1, study 1.2, series 1.2.3 and instance 7, the
                        // key is scan/Patient-P1/Study-1.2/Series-1.2.3/InstanceNumber-7.dcm. The
                        // upload step adds the user id in front of it later.
                        string key = name + "/Patient-" + request.Dataset.GetString(DicomTag.PatientID) + "/Study-" + request.Dataset.GetString(DicomTag.StudyInstanceUID) + "/Series-" + request.Dataset.GetString(DicomTag.SeriesInstanceUID) + "/" + fileName;

                        // The DicomFile overload saves to a temporary path built from this key,
                        // uploads the file and deletes it. Any failure along that path comes back
                        // as false.
                        bool uploadResult = await UploadInstanceToS3(userId, key, fileName, dicomFile);
                        if (uploadResult)
                        {
                            FileETL dicomFileETL = new FileETL();
                            dicomFileETL.Key = key;
                            // SizeBytes is set to zero, not measured from the saved file.
                            dicomFileETL.SizeBytes = 0;
                            // Name is rebuilt from the same tag, so it equals fileName above.
                            dicomFileETL.Name = "InstanceNumber-" + request.Dataset.GetString(DicomTag.InstanceNumber) + ".dcm";
                            dicomFileETL.FileExtention = ".dcm";

                            // SendQueue contains no await, so the publish runs to completion
                            // inside this call even though the returned task is not awaited. Only
                            // after that is the success reply returned.
                            SendQueue(new QueueDicomFileETL { File = dicomFileETL, UserId = userId, UploadId = uploadId, Type = type });

                            Console.WriteLine("Stored DICOM file at S3");
                        }
                        else
                        {
                            // A failed upload publishes no queue message. Only the missing-dataset
                            // branch below reports an error through the queue.
                            return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                        }
                    }
                    else
                    {
                        // Consumers of the queue still receive a record for an instance that
                        // arrived without data, marked with the Error status.
                        FileETL dicomFileETL = new FileETL();
                        dicomFileETL.Key = request.SOPInstanceUID.UID;
                        // The error message carries only the SOP Instance UID as the key.
                        SendQueue(new QueueDicomFileETL { File = dicomFileETL, Status = DicomUploadStatus.Error, UserId = userId, UploadId = uploadId, Type = type });

                        Console.WriteLine($"Error C-STORE request for SOP Instance UID: {request.SOPInstanceUID}");
                        return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                    }
                    // Success is replied only once the file is stored. A missing dataset or a failed
                    // upload is answered with a failure, so the sending node learns it was not stored.
                    return new DicomCStoreResponse(request, DicomStatus.Success);
                };
            }
            catch (Exception ex)
            {
                // Only a failure while assigning the handler reaches this catch, so the message
                // names no instance.
                Console.WriteLine("Error C-STORE request for SOP Instance");
            }
        }

        /// <summary>
        /// Sends a PUT to /modalities/{modalityName} with this node's AE title, host and port.
        /// Returns true only for a 2xx status. Any other status is logged together with the
        /// response body, and any exception gives false.
        /// </summary>
        public static async Task<bool> AddModality(string user, string password, string apiUrl, string modalityName, string host, int port, string callingaet)
        {
            try
            {
                var client = new HttpClient();
                // The modality name becomes part of the path, and the JSON body carries AET, Host
                // and Port. For callingaet NODE, host node1 and port 104, the body holds AET NODE,
                // Host node1 and Port 104, with the port written as a bare number.
                var requestUri = $"{apiUrl}/modalities/{modalityName}";

                // Modality details
                string json = $@"
            {{
                ""AET"": ""{callingaet}"",
                ""Host"": ""{host}"",
                ""Port"": {port}
            }}";

                // Optional: Adding Basic Authentication (if required)
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}");
                // The Basic credential is the Base64 of user:password encoded as ASCII.
                // Encoding.ASCII turns any character outside ASCII into a question mark before
                // encoding.
                var authHeader = Convert.ToBase64String(byteArray);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);

                // Create content with correct Content-Type header
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Make the PUT request
                var response = await client.PutAsync(requestUri, content);

                // Check for success
                if (response.IsSuccessStatusCode)
                {
                    Console.WriteLine("Modality added successfully.");
                    return true;
                }
                else
                {
                    Console.WriteLine($"Failed to add modality. Status code: {response.StatusCode}");
                    // The body is read only on failure, so the archive's error text appears in the
                    // log.
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"Response: {responseContent}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // An unreachable host, an invalid URI or any other exception returns false, the
                // same as a rejected request.
                return false;
            }
        }

        /// <summary>
        /// The DICOM endpoint (dicomServer, dicomPort, calledAet) and the HTTP API (urlApi) are
        /// addressed separately. The host, port and callingAet values describe this node and are
        /// used both for registration and as the client's own AE title.
        /// </summary>
        public static async Task<IDicomClient> SendCEchoRequestAsync(string user, string password, string dicomServer, int dicomPort, string calledAet, string modalityName, string host, int port, string callingAet, string urlApi)
        {
            try
            {
                // Registering this node as a modality on the archive is attempted first. The client
                // is returned only if registration and the echo both succeeded.
                bool addModality = await AddModality(user, password, urlApi, modalityName, host, port, callingAet);

                // This replaces the shared static client. C-FIND, C-GET and the C-STORE handler act
                // on the client that their caller passes in.
                DicomClient = DicomClientFactory.Create(dicomServer, dicomPort, Settings.DICOMTLS, callingAet, calledAet);

                // The response callback writes these locals, and it runs during SendAsync. They
                // are therefore read only after SendAsync has returned.
                string result = string.Empty;
                bool verified = false;
                var request = new DicomCEchoRequest();
                // The outcome text is only kept in a local. Callers see a failed registration, a
                // failed echo or an exception as a null return.
                request.OnResponseReceived = (rq, rp) =>
                {
                    // Only a Success status counts. A warning or any other status leaves verified
                    // false.
                    if (rp.Status == DicomStatus.Success)
                    {
                        result = $"Echo succeeded - Connection verified!";
                        verified = true;
                        return;
                    }

                    result = $"Echo failed - Status: {rp.Status}";
                    return;
                };

                await DicomClient.AddRequestAsync(request);
                // SendAsync opens the association, sends the queued echo and returns after the
                // reply, so the callback has already run by the next line.
                await DicomClient.SendAsync();

                // If registration failed, the result is null even when the echo succeeded, yet
                // DicomClient has already been replaced by the new client.
                return addModality && verified ? DicomClient : null;
            }
            catch (Exception ex)
            {                
                return null;
            }
        }

        /// <summary>
        /// Runs a patient-level C-FIND filtered by patientId and patientName. Each response whose
        /// dataset carries a non-blank PatientID becomes a DicomPatient with name, sex and birth
        /// date copied as strings. Responses without a dataset add nothing. Any exception returns
        /// null instead of a partial list.
        /// </summary>
        public static async Task<List<DicomPatient>> SendCFindPatientsRequestAsync(IDicomClient DicomClient, string patientId, string patientName)
        {
            try
            {                                
                List<DicomPatient> Patients = new List<DicomPatient>();
                var request = DicomCFindRequest.CreatePatientQuery(patientId: patientId, patientName: patientName);

                // The lambda is marked async but awaits nothing, so it runs synchronously while
                // each response is dispatched and the list is updated in arrival order.
                request.OnResponseReceived = async (rq, rp) =>
                {
                    Console.WriteLine("C-FIND Patient request OnResponseReceived status: " + rp.Status);

                    // A blank or missing PatientID is skipped, so every returned patient has an id
                    // that a later study query can use.
                    if (rp.Dataset != null &&
                        rp.Dataset.Contains(DicomTag.PatientID) &&
                        !string.IsNullOrWhiteSpace(rp.Dataset.GetString(DicomTag.PatientID)))
                    {
                        var patient = new DicomPatient
                        {
                            PatientId = rp.Dataset.GetString(DicomTag.PatientID),
                            PatientName = rp.Dataset.GetString(DicomTag.PatientName),
                            PatientSex = rp.Dataset.GetString(DicomTag.PatientSex),
                            PatientBirthDate = rp.Dataset.GetString(DicomTag.PatientBirthDate),
                            Level = DicomLevel.Patients
                        };

                        Patients.Add(patient);
                    }
                };

                // AddRequestAsync only queues the request. The find runs, and the callback fills
                // the list, during SendAsync.
                await DicomClient.AddRequestAsync(request);
                await DicomClient.SendAsync();

                return Patients;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the same patient query with both filters null, so the archive decides what an
        /// unfiltered query returns. Only the PatientID strings are kept, in arrival order, and
        /// repeated ids are kept as often as they arrive.
        /// </summary>
        public static async Task<List<string>> SendCFindAllPatientsRequestAsync(IDicomClient DicomClient)
        {
            try
            {
                List<string> patients = [];
                var request = DicomCFindRequest.CreatePatientQuery(patientId: null, patientName: null);
                request.OnResponseReceived = (rq, rp) =>
                {
                    Console.WriteLine("C-FIND Patients request OnResponseReceived status: " + rp.Status);

                    if (rp.Dataset != null &&
                        rp.Dataset.Contains(DicomTag.PatientID) &&
                        !string.IsNullOrWhiteSpace(rp.Dataset.GetString(DicomTag.PatientID)))
                    {
                        patients.Add(rp.Dataset.GetString(DicomTag.PatientID));
                    }
                };

                await DicomClient.AddRequestAsync(request);
                await DicomClient.SendAsync();

                return patients;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Each overload creates a new producer for one queue name and publishes the message once.
        /// The argument type picks the overload: a single QueueDicomFileETL, or a list of
        /// instances, patients, studies or series. No overload contains an await, so each runs
        /// synchronously and returns an already completed task.
        /// </summary>
        public static async Task SendQueue(QueueDicomFileETL requestMessage)
        {
            RabitMQProducer producerMq = new(Consts.ProducerQueueName.QueueRenriRiaSaveETLInstances);
            producerMq.SendMessage(requestMessage);
        }

        /// <summary>
        /// A list is published as one message whatever its length, including when it is empty.
        /// </summary>
        public static async Task SendQueue(List<DicomInstance> requestMessage)
        {
            RabitMQProducer producerMq = new(Consts.ProducerQueueName.QueueRenriRiaSaveInstances);
            producerMq.SendMessage(requestMessage);
        }

        public static async Task SendQueue(List<DicomPatient> requestMessage)
        {
            RabitMQProducer producerMq = new(Consts.ProducerQueueName.QueueRenriRiaRetrievedStudies);
            producerMq.SendMessage(requestMessage);
        }

        public static async Task SendQueue(List<DicomStudy> requestMessage)
        {
            RabitMQProducer producerMq = new(Consts.ProducerQueueName.QueueRenriRiaRetrievedSeries);
            producerMq.SendMessage(requestMessage);
        }

        public static async Task SendQueue(List<DicomSeries> requestMessage)
        {
            RabitMQProducer producerMq = new(Consts.ProducerQueueName.QueueRenriRiaRetrievedInstances);
            producerMq.SendMessage(requestMessage);
        }

        /// <summary>
        /// Runs a study-level C-FIND for one patient. A response is kept only when its
        /// StudyInstanceUID is non-blank. PatientID, StudyDate and StudyDescription are copied as
        /// the archive returned them and may be empty.
        /// </summary>
        public static async Task<List<DicomStudy>> SendCFindStudyRequestAsync(string patientId, IDicomClient DicomClient)
        {
            try
            {
                List<DicomStudy> studies = new List<DicomStudy>();

                var request = DicomCFindRequest.CreateStudyQuery(patientId: patientId);

                request.OnResponseReceived = (rq, rp) =>
                {
                    Console.WriteLine("C-FIND Study request OnResponseReceived status: " + rp.Status);

                    if (rp.Dataset != null &&
                        rp.Dataset.Contains(DicomTag.StudyInstanceUID) &&
                        !string.IsNullOrWhiteSpace(rp.Dataset.GetString(DicomTag.StudyInstanceUID)))
                    {
                        var studyInstanceUid = rp.Dataset.GetString(DicomTag.StudyInstanceUID);
                        var study = new DicomStudy
                        {
                            StudyInstanceUid = studyInstanceUid,
                            PatientId = rp.Dataset.GetString(DicomTag.PatientID),
                            StudyDate = rp.Dataset.GetString(DicomTag.StudyDate),
                            StudyDescription = rp.Dataset.GetString(DicomTag.StudyDescription),
                            Level = DicomLevel.Study
                        };

                        studies.Add(study);

                        Console.WriteLine("Received C-FIND request for study UID: " + studyInstanceUid);
                    }
                };

                // The logged id is read back from the built query, so it shows the value that will
                // actually be matched.
                Console.WriteLine("Sending C-FIND request for patient ID: " + request.Dataset.GetSingleValue<string>(DicomTag.PatientID));

                await DicomClient.AddRequestAsync(request);
                await DicomClient.SendAsync();
                return studies;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Study query with no patient filter. Only the StudyInstanceUID strings are returned,
        /// duplicates included.
        /// </summary>
        public static async Task<List<string>> SendCFindAllStudyRequestAsync(IDicomClient DicomClient)
        {
            try
            {
                List<string> Studies = new List<string>();
                
                var request = DicomCFindRequest.CreateStudyQuery();
                request.OnResponseReceived = (rq, rp) =>
                {
                    Console.WriteLine("C-FIND Study request OnResponseReceived status: " + rp.Status);

                    if (rp.Dataset != null &&
                        rp.Dataset.Contains(DicomTag.StudyInstanceUID) &&
                        !string.IsNullOrWhiteSpace(rp.Dataset.GetString(DicomTag.StudyInstanceUID)))
                    {
                        Studies.Add(rp.Dataset.GetString(DicomTag.StudyInstanceUID));
                    }
                };

                await DicomClient.AddRequestAsync(request);
                await DicomClient.SendAsync();

                return Studies;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Series-level C-FIND inside one study. SeriesNumber is kept as the string the archive
        /// sent, and no other series attributes are read.
        /// </summary>
        public static async Task<List<DicomSeries>> SendCFindSeriesRequestAsync(string studyInstanceUID, IDicomClient DicomClient)
        {
            try
            {
                List<DicomSeries> series = new List<DicomSeries>();
                var request = DicomCFindRequest.CreateSeriesQuery(studyInstanceUid: studyInstanceUID);
                request.OnResponseReceived = (rq, rp) =>
                {
                    Console.WriteLine("C-FIND Series request OnResponseReceived status: " + rp.Status);

                    if (rp.Dataset != null &&
                        rp.Dataset.Contains(DicomTag.SeriesInstanceUID) &&
                        !string.IsNullOrWhiteSpace(rp.Dataset.GetString(DicomTag.SeriesInstanceUID)))
                    {                        
                        var serie = new DicomSeries
                        {
                            SeriesInstanceUid = rp.Dataset.GetString(DicomTag.SeriesInstanceUID),
                            SeriesNumber = rp.Dataset.GetString(DicomTag.SeriesNumber),
                            
                            Level = DicomLevel.Series
                        };

                        series.Add(serie);

                        Console.WriteLine("Received C-FIND request for series UID: " + serie.SeriesInstanceUid);
                    }
                };

                await DicomClient.AddRequestAsync(request);
                await DicomClient.SendAsync();

                return series;
            }
            catch (Exception ex)
            {               
                return null;
            }
        }

        /// <summary>
        /// Series query with no study filter. Only the SeriesInstanceUID strings are returned, in
        /// arrival order.
        /// </summary>
        public static async Task<List<string>> SendCFindAllSeriesRequestAsync(IDicomClient DicomClient)
        {
            try
            {
                List<string> series = new List<string>();
                var request = DicomCFindRequest.CreateSeriesQuery();
                request.OnResponseReceived = (rq, rp) =>
                {
                    Console.WriteLine("C-FIND Series request OnResponseReceived status: " + rp.Status);

                    if (rp.Dataset != null &&
                        rp.Dataset.Contains(DicomTag.SeriesInstanceUID) &&
                        !string.IsNullOrWhiteSpace(rp.Dataset.GetString(DicomTag.SeriesInstanceUID)))
                    {
                        series.Add(rp.Dataset.GetString(DicomTag.SeriesInstanceUID));
                    }
                };

                await DicomClient.AddRequestAsync(request);
                await DicomClient.SendAsync();

                return series;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses CreateCFindQuery to query at image level inside one study and series. A response is
        /// kept only with a non-blank SOPInstanceUID. InstanceNumber becomes null when it is
        /// missing or blank, so callers must allow a null number.
        /// </summary>
        public static async Task<List<DicomInstance>> SendCFindInstanceRequestAsync(string studyInstanceUID, string seriesInstanceUID, IDicomClient DicomClient)
        {
            try
            {
                List<DicomInstance> instances = new List<DicomInstance>();
                var request = CreateCFindQuery(studyInstanceUID, seriesInstanceUID);
                request.OnResponseReceived = (rq, rp) =>
                {
                    Console.WriteLine($"C-FIND Instance request OnResponseReceived status: {rp.Status}");
                    if (rp.Dataset != null &&
                        rp.Dataset.Contains(DicomTag.SOPInstanceUID) &&
                        !string.IsNullOrWhiteSpace(rp.Dataset.GetString(DicomTag.SOPInstanceUID)))
                    {
                        var instance = new DicomInstance
                        {
                            SopInstanceUid = rp.Dataset.GetString(DicomTag.SOPInstanceUID),
                            SeriesInstanceUid = rp.Dataset!.GetString(DicomTag.SeriesInstanceUID),
                            Modality = rp.Dataset!.GetString(DicomTag.Modality),
                            SopClassUid = rp.Dataset!.GetString(DicomTag.SOPClassUID),
                            Level = DicomLevel.Instance,
                            InstanceNumber = rp.Dataset!.Contains(DicomTag.InstanceNumber) && !string.IsNullOrWhiteSpace(rp.Dataset.GetString(DicomTag.InstanceNumber))
                                ? rp.Dataset.GetString(DicomTag.InstanceNumber)
                                : null
                        };

                        instances.Add(instance);

                        Console.WriteLine($"Received C-FIND request for SOPInstanceUID: {instance.SopInstanceUid}");                        
                    }
                };

                await DicomClient.AddRequestAsync(request);
                await DicomClient.SendAsync();
                
                return instances;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Walks study, series and image levels for one patient on the same client. Each SendAsync
        /// finishes before the next query is built, because the UIDs found at one level drive the
        /// queries of the next. Instances from all series go into one list in walk order. An
        /// exception at any level drops everything gathered so far and returns null.
        /// </summary>
        public static async Task<List<DicomInstance>> SendCFindAllInstancesRequestAsync(string patientId, IDicomClient dicomClient)
        {
            try
            {
                List<DicomInstance> instances = new List<DicomInstance>();
                var request = DicomCFindRequest.CreateStudyQuery();
                // AddOrUpdate either replaces the PatientID element the factory put into the query
                // or adds one, so the filter holds exactly patientId.
                request.Dataset.AddOrUpdate(DicomTag.PatientID, patientId);

                var studyInstanceUids = new List<string>();
                request.OnResponseReceived = (rq, rp) =>
                {
                    if (rp.Dataset != null &&
                        rp.Dataset.Contains(DicomTag.StudyInstanceUID))
                    {
                        var studyInstanceUid = rp.Dataset.GetString(DicomTag.StudyInstanceUID);
                        if (!string.IsNullOrWhiteSpace(studyInstanceUid))
                        {
                            studyInstanceUids.Add(studyInstanceUid);
                        }
                    }
                };                
                await dicomClient.AddRequestAsync(request);
                await dicomClient.SendAsync();

                // Each study leads to one series query and then one image query per series. For 2
                // studies with 3 series each, that is 1 + 2 + 6 = 9 SendAsync rounds.
                foreach (var studyInstanceUid in studyInstanceUids)
                {
                    var seriesRequest = DicomCFindRequest.CreateSeriesQuery(studyInstanceUid: studyInstanceUid);
                    // A fresh list for each study ensures that series are only ever queried under
                    // the study they were found in.
                    var seriesInstanceUids = new List<string>();
                    seriesRequest.OnResponseReceived = (rq, rp) =>
                    {
                        if (rp.Dataset != null &&
                            rp.Dataset.Contains(DicomTag.SeriesInstanceUID))
                        {
                            var seriesInstanceUid = rp.Dataset.GetString(DicomTag.SeriesInstanceUID);
                            if (!string.IsNullOrWhiteSpace(seriesInstanceUid))
                            {
                                seriesInstanceUids.Add(seriesInstanceUid);
                            }
                        }
                    };
                    await dicomClient.AddRequestAsync(seriesRequest);
                    await dicomClient.SendAsync();

                    foreach (var seriesInstanceUid in seriesInstanceUids)
                    {
                        // The image query pairs each series UID with its own study UID as match
                        // keys.
                        var instanceRequest = CreateCFindQuery(studyInstanceUid, seriesInstanceUid);
                        instanceRequest.OnResponseReceived = (rq, rp) =>
                        {
                            // Unlike the single-series query, a present but blank SOPInstanceUID
                            // is still collected here.
                            if (rp.Dataset != null &&
                                rp.Dataset.Contains(DicomTag.SOPInstanceUID))
                            {
                                var instance = new DicomInstance
                                {
                                    SopInstanceUid = rp.Dataset.GetString(DicomTag.SOPInstanceUID),
                                    SeriesInstanceUid = rp.Dataset!.GetString(DicomTag.SeriesInstanceUID),
                                    Modality = rp.Dataset!.GetString(DicomTag.Modality),
                                    SopClassUid = rp.Dataset!.GetString(DicomTag.SOPClassUID),                                    
                                    Level = DicomLevel.Instance,
                                    InstanceNumber = rp.Dataset!.Contains(DicomTag.InstanceNumber) && !string.IsNullOrWhiteSpace(rp.Dataset.GetString(DicomTag.InstanceNumber))
                                        ? rp.Dataset.GetString(DicomTag.InstanceNumber)
                                        : null
                                };

                                instances.Add(instance);                                
                            }
                        };
                        await dicomClient.AddRequestAsync(instanceRequest);
                        await dicomClient.SendAsync();
                    }
                }

                return instances;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Does the same walk as the patient version but starts at the series level of one study. A
        /// series with no matching images adds nothing. Any exception returns null.
        /// </summary>
        public static async Task<List<DicomInstance>> SendCFindAllInstancesRequestInStudiesAsync(string studyInstanceUid, IDicomClient dicomClient)
        {
            try
            {
                List<DicomInstance> instances = new List<DicomInstance>();
                var seriesRequest = DicomCFindRequest.CreateSeriesQuery(studyInstanceUid: studyInstanceUid);
                var seriesInstanceUids = new List<string>();
                seriesRequest.OnResponseReceived = (rq, rp) =>
                {
                    if (rp.Dataset != null &&
                        rp.Dataset.Contains(DicomTag.SeriesInstanceUID))
                    {
                        var seriesInstanceUid = rp.Dataset.GetString(DicomTag.SeriesInstanceUID);
                        if (!string.IsNullOrWhiteSpace(seriesInstanceUid))
                        {
                            seriesInstanceUids.Add(seriesInstanceUid);
                        }
                    }
                };
                await dicomClient.AddRequestAsync(seriesRequest);
                await dicomClient.SendAsync();

                // One image query and one SendAsync run for each series found; 4 series mean 4
                // more rounds after the series query.
                foreach (var seriesInstanceUid in seriesInstanceUids)
                {
                    var instanceRequest = CreateCFindQuery(studyInstanceUid, seriesInstanceUid);
                    instanceRequest.OnResponseReceived = (rq, rp) =>
                    {
                        if (rp.Dataset != null &&
                            rp.Dataset.Contains(DicomTag.SOPInstanceUID))
                        {
                            var instance = new DicomInstance
                            {
                                SopInstanceUid = rp.Dataset.GetString(DicomTag.SOPInstanceUID),
                                SeriesInstanceUid = rp.Dataset!.GetString(DicomTag.SeriesInstanceUID),
                                Modality = rp.Dataset!.GetString(DicomTag.Modality),
                                SopClassUid = rp.Dataset!.GetString(DicomTag.SOPClassUID),
                                Level = DicomLevel.Instance,
                                InstanceNumber = rp.Dataset!.Contains(DicomTag.InstanceNumber) && !string.IsNullOrWhiteSpace(rp.Dataset.GetString(DicomTag.InstanceNumber))
                                    ? rp.Dataset.GetString(DicomTag.InstanceNumber)
                                    : null
                            };

                            instances.Add(instance);
                        }
                    };
                    await dicomClient.AddRequestAsync(instanceRequest);
                    await dicomClient.SendAsync();
                }                

                return instances;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Retrieves one instance by C-GET. The archive returns the data as C-STORE sub-operations
        /// on the same association, and the handler installed first uploads and queues them. A true
        /// result means the request was sent and SendAsync returned. Whether the instance was
        /// stored is reported by the handler, not by this value.
        /// </summary>
        public static async Task<bool> SendCGetRequestAsync(IDicomClient DicomClient, string name, int userId, string studyInstanceUID, string seriesInstanceUID, string SOPInstanceUID, string SOPClassUID, int uploadId, ETLType type)
        {
            // SetupCStoreRequestHandler has no await outside its callback, so the handler is
            // already assigned when this call returns and before any sub-operation can arrive.
            SetupCStoreRequestHandler(DicomClient, name, userId, uploadId, type);

            try
            {
                // The study, series and SOP instance UIDs together address a single image.
                var request = new DicomCGetRequest(studyInstanceUID, seriesInstanceUID, SOPInstanceUID, DicomPriority.Medium); //Low Medium High

                // A missing SOP Class UID means no presentation context can be built, so no
                // request is sent, a message is logged and false is returned. DicomUID.Parse still
                // runs on any non-blank value.
                if (!string.IsNullOrWhiteSpace(SOPClassUID))
                {                    
                    // The parsed UID becomes the abstract syntax of the context, so it has to name
                    // the SOP class of the requested instance.
                    var dicomUID = DicomUID.Parse(SOPClassUID);
                    // The two true flags propose both the user and provider roles for that SOP
                    // class. C-GET needs this so the client can accept the C-STORE carrying the
                    // instance back.
                    var pc = new DicomPresentationContext(1, dicomUID, true, true);
                    // Only Explicit VR Little Endian is proposed and accepted, so the archive must
                    // be able to send the instance in that transfer syntax.
                    pc.AddTransferSyntax(DicomTransferSyntax.ExplicitVRLittleEndian);
                    pc.AcceptTransferSyntaxes(DicomTransferSyntax.ExplicitVRLittleEndian);

                    request.PresentationContext = pc;

                    request.OnResponseReceived = (rq, rp) =>
                    {
                        Console.WriteLine($"Response Status: {rp.Status}");
                    };
                    await DicomClient.AddRequestAsync(request);
                    await DicomClient.SendAsync();
                    // The C-GET status is logged by the callback but not checked, so a failed
                    // retrieve still returns true.
                    return true;
                }
                else
                {
                    Console.WriteLine("An error occurred during C-GET request: No SOP Class UID provided");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred during C-GET request");
                return false;
            }
        }


        /// <summary>
        /// Sends a GET to /instances and counts the entries of the top-level JSON array; a body
        /// listing three ids gives 3. A body that is not an array, a non-2xx status (GetStringAsync
        /// throws on it) or any other exception gives null.
        /// </summary>
        public static async Task<int?> GetInstanceCountAsync(string user, string password, string ApiUrl)
        {
            try
            {
                var client = new HttpClient();
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}");
                var credentials = Convert.ToBase64String(byteArray);

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                string responseContent = await client.GetStringAsync(ApiUrl + "/instances");
                var instances = JArray.Parse(responseContent);

                return instances.Count;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends a DELETE to /modalities/{modality}. The result is true for 2xx and false for other
        /// statuses. Null means the request itself threw, so callers can tell a refusal from an
        /// unreachable server.
        /// </summary>
        public static async Task<bool?> DeleteDicomConnection(string user, string password, string modality, string ApiUrl)
        {
            try
            {
                var client = new HttpClient();
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}"); 
                var credentials = Convert.ToBase64String(byteArray);

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                var response = await client.DeleteAsync(ApiUrl + "/modalities/" + modality);

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds an image-level C-FIND with study and series as match keys. The empty
        /// SOPInstanceUID, InstanceNumber and SOPClassUID elements are return keys that ask the
        /// archive to fill them in. Modality is matched when a value is passed; every caller here
        /// passes none.
        /// </summary>
        public static DicomCFindRequest CreateCFindQuery(string studyInstanceUid, string seriesInstanceUid, string modality = null)
        {
            var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Image, DicomPriority.Medium); //Low Medium High
            request.Dataset.Add(DicomTag.StudyInstanceUID, studyInstanceUid);
            request.Dataset.Add(DicomTag.SeriesInstanceUID, seriesInstanceUid);
            request.Dataset.Add(DicomTag.SOPInstanceUID, string.Empty);
            request.Dataset.Add(DicomTag.InstanceNumber, string.Empty);
            request.Dataset.Add(DicomTag.Modality, modality);
            // An empty string array gives a SOPClassUID element with no values, which keeps it a
            // return key.
            request.Dataset.Add(DicomTag.SOPClassUID, Array.Empty<string>());
            
            return request;
        }
        
        /// <summary>
        /// Checks the URL and credentials with a GET on /patients. Only the status code matters and
        /// the body is ignored. An unreachable host or any other exception returns false.
        /// </summary>
        public static async Task<bool> VerifyConnection(string user, string password, string requestUrl)
        {
            try
            {
                var client = new HttpClient();                
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}");
                var authHeader = Convert.ToBase64String(byteArray);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);

                // Make the GET request to the DICOM API endpoint
                var response = await client.GetAsync(requestUrl + "/patients");

                // Check if the response is successful
                if (response.IsSuccessStatusCode)
                {
                    return true; // Connection verified
                }
                else
                {
                    return false; // Connection unverified
                }
            }
            catch (Exception ex)
            {
                return false; // Indicate failure
            }
        }

        /// <summary>
        /// Fetches /patients?expand, deserializes the body as a list of DicomData and passes each
        /// entry to CopyTo with a new DicomPatient. An empty array gives an empty list. A non-2xx
        /// status or any exception gives null, and so does a body of null, because the loop then
        /// throws.
        /// </summary>
        public static async Task<List<DicomPatient>> LoadPatients(string user, string password, string requestUrl)
        {
            try
            {
                // The suffix is appended to the parameter itself, so from here on requestUrl holds
                // the full address.
                requestUrl += "/patients?expand";

                var client = new HttpClient();
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}");
                var authHeader = Convert.ToBase64String(byteArray);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);

                // Make the GET request to the DICOM API endpoint
                var response = await client.GetAsync(requestUrl);

                // Check if the response is successful
                if (response.IsSuccessStatusCode)
                {                    
                    string responseContent = await response.Content.ReadAsStringAsync();
                    var DicomDatas = JsonConvert.DeserializeObject<List<DicomData>>(responseContent);

                    List<DicomPatient> Patients = new List<DicomPatient>();
                    foreach (var dicomData in DicomDatas)
                    {
                        var Patient = new DicomPatient();
                        dicomData.CopyTo(Patient);
                        Patients.Add(Patient);
                    }

                    return Patients;
                }
                else
                {
                    Console.WriteLine($"Failed to load patients. Status code: {response.StatusCode}");
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"Response: {responseContent}");

                    return null;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Lists one patient's studies through /patients/{patientId}/studies?expand, using the same
        /// DicomData mapping as LoadPatients. Each study's Id is the value LoadSeries later puts
        /// into its path.
        /// </summary>
        public static async Task<List<DicomStudy>> LoadStudies(string user, string password, string requestUrl, string patientId)
        {
            try
            {
                var client = new HttpClient();
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}");
                var authHeader = Convert.ToBase64String(byteArray);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);

                // Make the GET request to the DICOM API endpoint
                var response = await client.GetAsync(requestUrl + "/patients/" + patientId + "/studies?expand");

                // Check if the response is successful
                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    var DicomDatas = JsonConvert.DeserializeObject<List<DicomData>>(responseContent);

                    List<DicomStudy> Studies = new List<DicomStudy>();
                    foreach (var dicomData in DicomDatas)
                    {
                        var study = new DicomStudy();
                        dicomData.CopyTo(study);
                        Studies.Add(study);
                    }

                    return Studies;
                }
                else
                {
                    Console.WriteLine($"Failed to load studies. Status code: {response.StatusCode}");
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"Response: {responseContent}");

                    return null;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the series of one study through /studies/{studyId}/series?expand, mapped the same
        /// way. Null stands for a failed status or an exception, never for an empty study.
        /// </summary>
        public static async Task<List<DicomSeries>> LoadSeries(string user, string password, string requestUrl, string studyId)
        {
            try
            {
                var client = new HttpClient();
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}");
                var authHeader = Convert.ToBase64String(byteArray);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);

                // Make the GET request to the DICOM API endpoint
                var response = await client.GetAsync(requestUrl + "/studies/" + studyId + "/series?expand");

                // Check if the response is successful
                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    var DicomDatas = JsonConvert.DeserializeObject<List<DicomData>>(responseContent);

                    List<DicomSeries> Series = new List<DicomSeries>();
                    foreach (var dicomData in DicomDatas)
                    {
                        var serie = new DicomSeries();
                        dicomData.CopyTo(serie);
                        Series.Add(serie);
                    }

                    return Series;
                }
                else
                {
                    Console.WriteLine($"Failed to load series. Status code: {response.StatusCode}");
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"Response: {responseContent}");

                    return null;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the instances of one series through /series/{seriesId}/instances?expand. An empty
        /// series gives an empty list, while a failure gives null.
        /// </summary>
        public static async Task<List<DicomInstance>> LoadInstances(string user, string password, string requestUrl, string seriesId)
        {
            try
            {
                var client = new HttpClient();
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}");
                var authHeader = Convert.ToBase64String(byteArray);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);

                // Make the GET request to the DICOM API endpoint
                var response = await client.GetAsync(requestUrl + "/series/" + seriesId + "/instances?expand");

                // Check if the response is successful
                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    var DicomDatas = JsonConvert.DeserializeObject<List<DicomData>>(responseContent);

                    List<DicomInstance> Instances = new List<DicomInstance>();
                    foreach (var dicomData in DicomDatas)
                    {
                        var instance = new DicomInstance();
                        dicomData.CopyTo(instance);
                        Instances.Add(instance);
                    }

                    return Instances;
                }
                else
                {
                    Console.WriteLine($"Failed to load images. Status code: {response.StatusCode}");
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"Response: {responseContent}");

                    return null;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Counts instances by walking studies, series and instance lists through the HTTP API. A
        /// level that fails to load is skipped, so the total covers only what loaded. For 2 studies
        /// with 3 series of 10 instances each, it makes 1 + 2 + 6 = 9 list requests and returns 60.
        /// Any exception returns 0, the same as a patient with nothing found.
        /// </summary>
        public static async Task<int> CountAllInstancesInPatient(string user, string password, string requestUrl, string patientId)
        {
            try
            {
                var client = new HttpClient();
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}");
                var authHeader = Convert.ToBase64String(byteArray);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);

                int totalCount = 0;

                var Studies = await LoadStudies(user, password, requestUrl, patientId);
                if (Studies != null)
                {
                    foreach (var study in Studies)
                    {
                        // study.Id, filled through CopyTo, goes into the series path.
                        var Series = await LoadSeries(user, password, requestUrl, study.Id);
                        if (Series != null)
                        {
                            foreach (var serie in Series)
                            {                                
                                var Instances = await LoadInstances(user, password, requestUrl, serie.Id);
                                if (Instances != null)
                                {
                                    totalCount += Instances.Count;
                                }
                            }
                        }
                    }
                }

                if(totalCount > 0)
                {
                    return totalCount;
                }

                return 0;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Follows the same walk as CountAllInstancesInPatient but keeps the instance records. If
        /// one series' instance list fails to load, it is skipped and the other series still
        /// contribute.
        /// </summary>
        public static async Task<List<DicomInstance>> AllInstancesInPatient(string user, string password, string requestUrl, string patientId)
        {
            try
            {                
                var client = new HttpClient();
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}");
                var authHeader = Convert.ToBase64String(byteArray);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);


                // This gathers the instances of every series of the patient. Null means no series
                // list could be loaded at all.
                List<DicomInstance> AllInstances = null;
                var Studies = await LoadStudies(user, password, requestUrl, patientId);
                if (Studies != null)
                {
                    foreach (var study in Studies)
                    {
                        var Series = await LoadSeries(user, password, requestUrl, study.Id);
                        if (Series != null)
                        {
                            // A patient with no studies returns null. As soon as any study's
                            // series list loads, even an empty one, the result becomes a list,
                            // possibly empty.
                            AllInstances ??= [];
                            foreach (var serie in Series)
                            {
                                var Instances = await LoadInstances(user, password, requestUrl, serie.Id);
                                if (Instances != null)
                                {
                                    AllInstances.AddRange(Instances);
                                }
                            }
                        }
                    }
                }

                return AllInstances;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a storage key to a path under the system temp folder. The folder is normalized and
        /// given a trailing separator so the prefix check compares whole directory names. A key
        /// such as ../x, or a rooted key that makes Path.Combine drop the base, resolves outside
        /// the folder and throws InvalidOperationException. Both upload methods turn that exception
        /// into false.
        /// </summary>
        private static string GetTempFilePath(string key)
        {
            string baseDir = Path.GetFullPath(Path.GetTempPath());
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
            {
                baseDir += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(Path.Combine(baseDir, key));
            if (!fullPath.StartsWith(baseDir, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Temporary file path is outside the temporary folder.");
            }

            return fullPath;
        }

        /// <summary>
        /// Writes the raw bytes to the temp path that mirrors the key and passes the file to
        /// S3.UploadFileAsync in the user's DICOM bucket. It then deletes the temp file and returns
        /// the upload result. Any exception, including a key rejected by GetTempFilePath, returns
        /// false.
        /// </summary>
        public static async Task<bool> UploadInstanceToS3(int userId, string key, string fileName, byte[] dicomData)
        {
            try
            {
                string tempFilePath = GetTempFilePath(key);

                // Ensure the directory exists
                string tempFileDirectory = Path.GetDirectoryName(tempFilePath);
                if (!Directory.Exists(tempFileDirectory))
                {
                    // Creates the nested Patient, Study and Series folders taken from the key the
                    // first time they are needed.
                    Directory.CreateDirectory(tempFileDirectory);
                }

                File.WriteAllBytes(tempFilePath, dicomData);
                // Check if the file exists
                if (!File.Exists(tempFilePath))
                {
                    Console.WriteLine("Download DICOM file failed. File not found: " + tempFilePath);
                }

                // The user id goes in front only in the object key, while the temp path above uses
                // the key alone. Reassigning the parameter affects only the remaining lines.
                key = StringLibs.JoinPaths(userId.ToString(), key);
                // Upload to S3
                var bucketName = S3.GetBucketName(userId, BucketType.DICOM);
                bool uploadResult = await S3.UploadFileAsync(bucketName, key, tempFilePath, fileName);
                Console.WriteLine($"Upload {uploadResult} to {bucketName} {key}");

                // Clean up the temporary file
                File.Delete(tempFilePath);

                return uploadResult;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Follows the same flow as the byte overload, except that the DicomFile is written with
        /// Save. The prefixed key goes into a new local and key itself is left unchanged.
        /// </summary>
        public static async Task<bool> UploadInstanceToS3(int userId, string key, string fileName, DicomFile dicomData)
        {
            try
            {
                string tempFilePath = GetTempFilePath(key);

                // Ensure the directory exists
                string tempFileDirectory = Path.GetDirectoryName(tempFilePath);
                if (!Directory.Exists(tempFileDirectory))
                {
                    Directory.CreateDirectory(tempFileDirectory);
                }

                dicomData.Save(tempFilePath);
                // Check if the file exists
                if (!File.Exists(tempFilePath))
                {
                    Console.WriteLine("Download DICOM file failed. File not found: " + tempFilePath);
                }
                
                var objectKey = StringLibs.JoinPaths(userId.ToString(), key);
                // Upload to S3
                bool result = await S3.UploadFileAsync(S3.GetBucketName(userId, BucketType.DICOM), objectKey, tempFilePath, fileName);
                
                // Clean up the temporary file
                File.Delete(tempFilePath);

                return result;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads one instance file from the API by instanceId, uploads it and queues a FileETL
        /// message. The key uses the same layout as the C-STORE handler but is built from the ids
        /// and instanceNumber passed in, not from tags in the downloaded data.
        /// </summary>
        public static async Task<bool> DownloadInstance(string user, string password, string requestUrl, string patientId, string studyId, string seriesId, string instanceId, string instanceNumber, string name, int userId, int uploadId, ETLType type)
        {
            try
            {
                var client = new HttpClient();
                var byteArray = Encoding.ASCII.GetBytes($"{user}:{password}");
                var authHeader = Convert.ToBase64String(byteArray);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);
                // The response body is read as raw bytes and uploaded unchanged, without being
                // parsed as DICOM.
                requestUrl = requestUrl + "/instances/" + instanceId + "/file";

                // Make the GET request to the DICOM API endpoint
                var response = await client.GetAsync(requestUrl);

                // Check if the response is successful
                if (response.IsSuccessStatusCode)
                {
                    var dicomData = await response.Content.ReadAsByteArrayAsync();
                    // Instance number 12 gives InstanceNumber-12.dcm, and a null number gives
                    // InstanceNumber-.dcm.
                    var fileName = "InstanceNumber-" + instanceNumber + ".dcm";
                    string key = name + "/Patient-" + patientId + "/Study-" + studyId + "/Series-" + seriesId + "/" + fileName;
                    Console.WriteLine(key ?? "");

                    bool uploadResult = await UploadInstanceToS3(userId, key, fileName, dicomData);
                    if (uploadResult)
                    {
                        FileETL dicomFileETL = new FileETL();
                        dicomFileETL.Key = key;
                        dicomFileETL.SizeBytes = 0;
                        dicomFileETL.Name = fileName;
                        dicomFileETL.FileExtention = ".dcm";

                        // As in the C-STORE handler, SendQueue runs synchronously, so the message
                        // is published before the method returns.
                        SendQueue(new QueueDicomFileETL { File = dicomFileETL, UserId = userId, UploadId = uploadId, Type = type });

                        Console.WriteLine("Stored DICOM file at S3");
                    }
                    // True reports that the file was downloaded, stored and queued. A failed upload
                    // returns false and sends no message.
                    return uploadResult;
                }
                else
                {
                    Console.WriteLine($"Failed to import image. Status code: {response.StatusCode}");
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"Response: {responseContent}");

                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception while requesting or reading returns false, and nothing is queued.
                return false;
            }
        }
    }
}
