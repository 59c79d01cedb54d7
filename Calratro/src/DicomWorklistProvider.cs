/*
 * Serves a DICOM modality worklist from appointment records. The constructor stores the port and
 * writes the AE title and itself into static fields of the nested CFindSCP service, and Listen
 * then creates the server that builds a CFindSCP for each association. Worklist C-FIND requests
 * are passed back to GetResponse, which reads the query keys, derives a start and end time, loads
 * appointments for that window and returns one pending response per match followed by a final
 * success. Because AET and Parent are static, they are shared by every provider instance, so the
 * last constructed provider answers all queries.
 */
using Dicom;
using Dicom.Log;
using Dicom.Network;
using Calratro.Model.Domain;
using Logs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calratro
{
    public class DicomWorklistProvider
    {
        private int _port;
        /// <summary>
        /// Used when encoding patient names in response datasets; being public and static, changing
        /// it affects every later response.
        /// </summary>
        public static Encoding encoding = Encoding.Default;
        private DicomServer<CFindSCP> _server;
        /// <summary>
        /// One data service shared by all providers and all associations; GetResponse queries it
        /// for each C-FIND.
        /// </summary>
        private static DataServiceOleDB ds = new DataServiceOleDB();       

        public DicomWorklistProvider(int port, string aet)
        {
            _port = port;
            // These writes must happen before Listen, since each CFindSCP reads the AE title and
            // Parent only through these static fields.
            CFindSCP.AET = aet;
            CFindSCP.Parent = this;
        }

        public void Listen()
        {
            // Stop dereferences _server, so it needs Listen to have run first or it throws a
            // NullReferenceException.
            _server = new DicomServer<CFindSCP>(_port);
        }

        public void Stop()
        {
            _server.Stop();
        }

        /// <summary>
        /// Returns null when the request carries no identifier dataset, an empty list for any SOP
        /// class other than the worklist model, and otherwise a list whose last item is the final
        /// status.
        /// </summary>
        private List<DicomCFindResponse> GetResponse(DicomCFindRequest request)
        {
            if (!request.HasDataset)
                return null;

            var dataset = request.Dataset;

            // Midnight today and midnight tomorrow serve as defaults when the query gives no
            // scheduled step or leaves its date or time keys out.
            var today = DateTime.Today;
            var tomorrow = today.AddDays(1);
            

            // GetTagValue returns null instead of throwing when a key is absent or cannot be
            // converted, so each of these may be null; patient ID, patient name and the scheduled
            // step decide the result.
            var birthday = dataset.GetTagValue<DicomDate>(DicomTag.PatientBirthDate);
            var patientid = dataset.GetTagValue<string>(DicomTag.PatientID);
            var patientname = dataset.GetTagValue<DicomPersonName>(DicomTag.PatientName);
            var aet = dataset.GetTagValue<string>(DicomTag.ScheduledStationAETitle);
            var station = dataset.GetTagValue<string>(DicomTag.ScheduledStationName);
            var accession = dataset.GetTagValue<string>(DicomTag.AccessionNumber);
            var refph = dataset.GetTagValue<DicomPersonName>(DicomTag.ReferringPhysicianName);
            var reqph = dataset.GetTagValue<DicomPersonName>(DicomTag.RequestingPhysician);
            var admission = dataset.GetTagValue<string>(DicomTag.AdmissionID);
            var requestid = dataset.GetTagValue<string>(DicomTag.RequestedProcedureID);
            var modality = dataset.GetTagValue<string>(DicomTag.Modality);
            var sequence = dataset.GetTagValue<DicomSequence>(DicomTag.ScheduledProcedureStepSequence);
            
            DateTime start;
            DateTime end;

            // Only the first item of the scheduled procedure step sequence is read; any further
            // items are ignored.
            if (sequence != null && sequence.Items.Count != 0)
            {
                var sps = sequence.Items[0];
                // A missing date key means today, a missing time key the whole day.
                var d = sps.GetTagValue<DicomDateRange>(DicomTag.ScheduledProcedureStepStartDate) ?? new DicomDateRange { Minimum = today, Maximum = today };
                var t = sps.GetTagValue<DicomDateRange>(DicomTag.ScheduledProcedureStepStartTime) ?? new DicomDateRange { Minimum = today, Maximum = tomorrow.AddTicks(-1) };
                // Date and time ranges are combined, e.g. dates 2024-03-01 to 2024-03-02 with
                // times 08:30 to 17:15 give 08:30 on the first day to 17:15 on the second.
                start = d.Minimum;
                // Only hour and minute are added, so seconds are dropped; the default full-day
                // time range therefore ends at 23:59 rather than at midnight.
                start = start.AddHours(t.Minimum.Hour);
                start = start.AddMinutes(t.Minimum.Minute);
                end = d.Maximum;
                end = end.AddHours(t.Maximum.Hour);
                end = end.AddMinutes(t.Maximum.Minute);
            }
            else
            {
                // With no scheduled step in the query, the window is all of today, from midnight
                // to the next midnight.
                start = DateTime.Today;
                end = DateTime.Today.AddDays(1);
            }

            var WorkList = ds.GetWorklist(start, end);

            // Both matches are case-sensitive prefix tests, and a missing key becomes "", which
            // matches every entry; a patient ID of "12" keeps IDs "123" and "1200", and for the
            // name only the family name component is compared.
            WorkList = WorkList.Where(x => x.PatientID.StartsWith((patientid ?? "")) && x.LastName.StartsWith((patientname == null ? "" : patientname.Last))).ToList();
            
            var response = new List<DicomCFindResponse>();
            // OnCFindRequest already rejects other SOP classes, so in practice this branch always
            // runs; if it did not, the list would be empty with no final status.
            if (request.SOPClassUID == DicomUID.ModalityWorklistInformationModelFIND)
            {

                foreach (Tbltermine t in WorkList)
                {
                // Identifier dataset for one matching appointment, holding patient demographics
                // and a single scheduled step.
                var sps = new DicomDataset();

                sps.Add(new DicomLongString(DicomTag.PatientID, t.PatientID));
                sps.Add(new DicomPersonName(DicomTag.PatientName, encoding, t.LastName + "^" + t.FirstName));
                sps.Add(new DicomDate(DicomTag.PatientBirthDate, t.PatDOB));
                sps.Add(new DicomCodeString(DicomTag.PatientSex, t.Sex));
                // The step's date, time and combined date-time all come from the same ExamDate
                // value.
                var sequences = new DicomDataset();
                sequences.Add(new DicomDate(DicomTag.ScheduledProcedureStepStartDate, t.ExamDate));
                sequences.Add(new DicomTime(DicomTag.ScheduledProcedureStepStartTime, t.ExamDate));
                sequences.Add(new DicomDateTime(DicomTag.ScheduledProcedureStepStartDateTime, t.ExamDate));
                sps.Add(DicomTag.ScheduledProcedureStepSequence, sequences);

                // Each match is sent as Pending, and the Success added after the loop closes the
                // query; three matches give four responses.
                var r = new DicomCFindResponse(request, DicomStatus.Pending);
                r.Dataset = sps;
                response.Add(r);
            }

                response.Add(new DicomCFindResponse(request, DicomStatus.Success));
            }

            return response;
        }

        /// <summary>
        /// Per-association DICOM service created by the server; it admits only associations
        /// addressed to AET, answers C-ECHO and hands worklist C-FIND queries to Parent.
        /// </summary>
        private class CFindSCP : DicomService, IDicomServiceProvider, IDicomCFindProvider, IDicomCEchoProvider
        {
            public static DicomWorklistProvider Parent;
            public static string AET = "WORKLIST";

            public CFindSCP(INetworkStream stream, Encoding fallbackEncoding, Logger log) : base(stream, fallbackEncoding, log)
            {
            }

            /// <summary>
            /// fo-dicom accepts the first entry in this order that the requesting side proposes, so
            /// the order sets the preference.
            /// </summary>
            private static DicomTransferSyntax[] AcceptedTransferSyntaxes = new DicomTransferSyntax[]
            {
                DicomTransferSyntax.ExplicitVRLittleEndian, DicomTransferSyntax.ExplicitVRBigEndian,
                DicomTransferSyntax.ImplicitVRLittleEndian
            };

            private static DicomTransferSyntax[] AcceptedImageTransferSyntaxes = new DicomTransferSyntax[]
            {
                DicomTransferSyntax.JPEGLSLossless,
                DicomTransferSyntax.JPEG2000Lossless,
                DicomTransferSyntax.JPEGProcess14SV1,
                DicomTransferSyntax.JPEGProcess14,
                DicomTransferSyntax.RLELossless,
                DicomTransferSyntax.JPEGLSNearLossless,
                DicomTransferSyntax.JPEG2000Lossy,
                DicomTransferSyntax.JPEGProcess1,
                DicomTransferSyntax.JPEGProcess2_4,
                DicomTransferSyntax.ExplicitVRLittleEndian,
                DicomTransferSyntax.ExplicitVRBigEndian,
                DicomTransferSyntax.ImplicitVRLittleEndian
            };

            public void OnReceiveAssociationRequest(DicomAssociation association)
            {
                // The called AE title must match AET exactly, case included; any other title gets
                // a permanent rejection and no contexts are examined.
                if (association.CalledAE != AET)
                {
                    SendAssociationReject(DicomRejectResult.Permanent, DicomRejectSource.ServiceProviderACSE,
                        DicomRejectReason.CalledAENotRecognized);
                    return;
                }

                // Contexts that match none of the branches get no accepted transfer syntax.
                foreach (var pc in association.PresentationContexts)
                {
                    if (pc.AbstractSyntax == DicomUID.Verification)
                        pc.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
                    else if (pc.AbstractSyntax == DicomUID.ModalityWorklistInformationModelFIND)
                        pc.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
                    else if (pc.AbstractSyntax.StorageCategory != DicomStorageCategory.None)
                        pc.AcceptTransferSyntaxes(AcceptedImageTransferSyntaxes);
                }

                // Sent only after every presentation context has been given its result.
                SendAssociationAccept(association);
            }

            public void OnReceiveAssociationReleaseRequest()
            {
                SendAssociationReleaseResponse();
            }

            public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
            {
            }

            public void OnConnectionClosed(Exception e)
            {
            }

            public IEnumerable<DicomCFindResponse> OnCFindRequest(DicomCFindRequest request)
            {
                // Any SOP class other than the worklist model gets a single SOPClassNotSupported
                // response.
                if (request.SOPClassUID != DicomUID.ModalityWorklistInformationModelFIND)
                    return new List<DicomCFindResponse>
                    {
                        new DicomCFindResponse(request, DicomStatus.SOPClassNotSupported)
                    };

                // Can return null when the request has no dataset, because GetResponse does so.
                return Parent.GetResponse(request);
            }

            public void OnCStoreRequestException(string tempFileName, Exception e)
            {
               
            }

            /// <summary>
            /// Every echo is answered with Success.
            /// </summary>
            public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request)
            {
                return new DicomCEchoResponse(request, DicomStatus.Success);
            }
        }
    }
}
