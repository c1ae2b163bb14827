// Stand-in for fo-dicom (FellowOakDicom), which NuGet does not serve here: the DIMSE requests and
// responses that src/DicomService.cs calls, written from those callers.
using System;
using System.Collections.Generic;

namespace FellowOakDicom.Network
{
    public class DicomStatus
    {
        public static readonly DicomStatus Success = new(0x0000);
        public static readonly DicomStatus ProcessingFailure = new(0x0110);

        internal readonly ushort Code;

        internal DicomStatus(ushort code) => Code = code;

        internal bool IsPending => Code == 0xFF00 || Code == 0xFF01;

        public static bool operator ==(DicomStatus a, DicomStatus b) => a?.Code == b?.Code;

        public static bool operator !=(DicomStatus a, DicomStatus b) => !(a == b);

        public override bool Equals(object obj) => obj is DicomStatus status && status.Code == Code;

        public override int GetHashCode() => Code;

        public override string ToString()
        {
            string state = Code == 0 ? "Success" : IsPending ? "Pending" : Code == 0xFE00 ? "Cancel" : (Code & 0xF000) == 0xB000 ? "Warning" : "Failure";
            return $"{state} [0x{Code:X4}]";
        }
    }

    // The values are the DIMSE Priority codes.
    public enum DicomPriority
    {
        Medium = 0,
        High = 1,
        Low = 2
    }

    public enum DicomQueryRetrieveLevel
    {
        Patient,
        Study,
        Series,
        Image
    }

    public class DicomPresentationContext
    {
        internal readonly byte ID;
        internal readonly DicomUID AbstractSyntax;
        internal readonly bool UserRole;
        internal readonly bool ProviderRole;
        internal readonly List<DicomTransferSyntax> TransferSyntaxes = [];

        public DicomPresentationContext(byte pcid, DicomUID abstractSyntax, bool userRole, bool providerRole)
        {
            ID = pcid;
            AbstractSyntax = abstractSyntax;
            UserRole = userRole;
            ProviderRole = providerRole;
        }

        public void AddTransferSyntax(DicomTransferSyntax ts)
        {
            if (!TransferSyntaxes.Contains(ts))
            {
                TransferSyntaxes.Add(ts);
            }
        }

        // The syntaxes this side takes in when it acts as the provider; they are proposed with the others.
        public void AcceptTransferSyntaxes(params DicomTransferSyntax[] transferSyntaxes)
        {
            foreach (var ts in transferSyntaxes)
            {
                AddTransferSyntax(ts);
            }
        }
    }

    public class DicomResponse
    {
        public DicomStatus Status { get; internal set; }

        public DicomDataset Dataset { get; internal set; }
    }

    public abstract class DicomRequest
    {
        internal const string VerificationUID = "1.2.840.10008.1.1";
        internal const string PatientRootFindUID = "1.2.840.10008.5.1.4.1.2.1.1";
        internal const string StudyRootFindUID = "1.2.840.10008.5.1.4.1.2.2.1";
        internal const string StudyRootGetUID = "1.2.840.10008.5.1.4.1.2.2.3";

        internal readonly ushort CommandField;
        internal readonly string SOPClassUID;
        internal readonly DicomPriority Priority;

        protected DicomRequest(ushort commandField, string sopClassUid, DicomPriority priority, DicomDataset dataset)
        {
            CommandField = commandField;
            SOPClassUID = sopClassUid;
            Priority = priority;
            Dataset = dataset;
        }

        public DicomDataset Dataset { get; }

        public Action<DicomRequest, DicomResponse> OnResponseReceived { get; set; }

        // A context proposed as given, beside the one for the request's own SOP class.
        public DicomPresentationContext PresentationContext { get; set; }
    }

    public class DicomCEchoRequest : DicomRequest
    {
        public DicomCEchoRequest() : base(0x0030, VerificationUID, DicomPriority.Medium, null)
        {
        }
    }

    public class DicomCFindRequest : DicomRequest
    {
        public DicomCFindRequest(DicomQueryRetrieveLevel level, DicomPriority priority = DicomPriority.Medium)
            : base(0x0020, level == DicomQueryRetrieveLevel.Patient ? PatientRootFindUID : StudyRootFindUID, priority, new DicomDataset())
        {
            Dataset.Add(DicomTag.QueryRetrieveLevel, level.ToString().ToUpperInvariant());
        }

        public static DicomCFindRequest CreatePatientQuery(string patientId = null, string patientName = null)
        {
            var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Patient);
            request.Dataset.Add(DicomTag.PatientID, patientId).Add(DicomTag.PatientName, patientName)
                .Add(DicomTag.PatientSex).Add(DicomTag.PatientBirthDate);
            return request;
        }

        public static DicomCFindRequest CreateStudyQuery(string patientId = null)
        {
            var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Study);
            request.Dataset.Add(DicomTag.PatientID, patientId).Add(DicomTag.StudyInstanceUID)
                .Add(DicomTag.StudyDate).Add(DicomTag.StudyDescription);
            return request;
        }

        public static DicomCFindRequest CreateSeriesQuery(string studyInstanceUid = null)
        {
            var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Series);
            request.Dataset.Add(DicomTag.StudyInstanceUID, studyInstanceUid).Add(DicomTag.SeriesInstanceUID)
                .Add(DicomTag.SeriesNumber);
            return request;
        }
    }

    public class DicomCGetRequest : DicomRequest
    {
        public DicomCGetRequest(string studyInstanceUid, string seriesInstanceUid, string sopInstanceUid, DicomPriority priority)
            : base(0x0010, StudyRootGetUID, priority, new DicomDataset())
        {
            Dataset.Add(DicomTag.QueryRetrieveLevel, "IMAGE").Add(DicomTag.StudyInstanceUID, studyInstanceUid)
                .Add(DicomTag.SeriesInstanceUID, seriesInstanceUid).Add(DicomTag.SOPInstanceUID, sopInstanceUid);
        }
    }

    // A C-STORE sub-operation that the archive sends during a C-GET.
    public class DicomCStoreRequest : DicomRequest
    {
        internal readonly ushort MessageID;

        internal DicomCStoreRequest(string sopClassUid, string sopInstanceUid, ushort messageId, DicomDataset dataset)
            : base(0x0001, sopClassUid, DicomPriority.Medium, dataset)
        {
            SOPInstanceUID = DicomUID.Parse(sopInstanceUid);
            MessageID = messageId;
        }

        public DicomUID SOPInstanceUID { get; }
    }

    public class DicomCStoreResponse : DicomResponse
    {
        /// <summary>
        /// The request argument is ignored here, so the response carries only the status. In
        /// fo-dicom the response also takes the request's message ID and SOP class from it.
        /// </summary>
        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status)
        {
            Status = status;
        }
    }
}
