// Stand-in for fo-dicom 3's network part (Dicom.Network), which no registry here serves: the DICOM
// upper layer over TCP, written from its callers and the standard (PS3.7, PS3.8), not from fo-dicom;
// called members only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dicom.Log;

namespace Dicom.Network
{
    public interface INetworkStream
    {
        Stream AsStream();
    }

    public interface IDicomServiceProvider
    {
        void OnReceiveAssociationRequest(DicomAssociation association);
        void OnReceiveAssociationReleaseRequest();
        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);
        void OnConnectionClosed(Exception exception);
    }

    public interface IDicomCFindProvider
    {
        IEnumerable<DicomCFindResponse> OnCFindRequest(DicomCFindRequest request);
    }

    public interface IDicomCEchoProvider
    {
        DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request);
    }

    /// <summary>The A-ASSOCIATE-RJ result, source and reason codes of PS3.8 9.3.4.</summary>
    public enum DicomRejectResult : byte
    {
        Permanent = 1,
        Transient = 2
    }

    public enum DicomRejectSource : byte
    {
        ServiceUser = 1,
        ServiceProviderACSE = 2,
        ServiceProviderPresentation = 3
    }

    public enum DicomRejectReason : byte
    {
        NoReasonGiven = 1,
        CalledAENotRecognized = 7
    }

    /// <summary>The A-ABORT source and reason codes of PS3.8 9.3.8.</summary>
    public enum DicomAbortSource : byte
    {
        ServiceUser = 0,
        ServiceProvider = 2
    }

    public enum DicomAbortReason : byte
    {
        NotSpecified = 0,
        UnrecognizedPDU = 1,
        UnexpectedPDU = 2,
        UnrecognizedPDUParameter = 4,
        UnexpectedPDUParameter = 5,
        InvalidPDUParameter = 6
    }

    public class DicomPresentationContext
    {
        internal DicomPresentationContext(byte id)
        {
            ID = id;
        }

        internal byte ID { get; }
        public DicomUID AbstractSyntax { get; internal set; }
        internal List<DicomTransferSyntax> Proposed { get; } = new List<DicomTransferSyntax>();
        internal DicomTransferSyntax AcceptedTransferSyntax { get; private set; }

        /// <summary>The PS3.8 result: 3, abstract syntax not supported, until the provider accepts.</summary>
        internal byte Result { get; private set; } = 3;

        /// <summary>
        /// Accepts the first of these syntaxes that the peer proposed; where it proposed none of
        /// them the result is 4, transfer syntaxes not supported.
        /// </summary>
        public void AcceptTransferSyntaxes(params DicomTransferSyntax[] acceptedTransferSyntaxes)
        {
            AcceptedTransferSyntax = acceptedTransferSyntaxes.FirstOrDefault(Proposed.Contains);
            Result = (byte)(AcceptedTransferSyntax == null ? 4 : 0);
        }
    }

    public class DicomAssociation
    {
        public string CalledAE { get; internal set; }
        public List<DicomPresentationContext> PresentationContexts { get; } = new List<DicomPresentationContext>();

        /// <summary>The called and calling AE titles as the request gave them.</summary>
        internal byte[] Titles { get; set; }

        /// <summary>The peer's maximum PDU length; 0 for no limit.</summary>
        internal uint MaximumPDULength { get; set; }
    }

    public class DicomRequest
    {
        internal DicomRequest(DicomDataset command, DicomDataset dataset)
        {
            Command = command;
            Dataset = dataset;
        }

        internal DicomDataset Command { get; }
        public DicomUID SOPClassUID => new DicomUID(Command.Get<string>(DicomService.AffectedSOPClassUID));
        public bool HasDataset => Dataset != null;
        public DicomDataset Dataset { get; }
    }

    public class DicomCFindRequest : DicomRequest
    {
        internal DicomCFindRequest(DicomDataset command, DicomDataset dataset) : base(command, dataset)
        {
        }
    }

    public class DicomCEchoRequest : DicomRequest
    {
        internal DicomCEchoRequest(DicomDataset command, DicomDataset dataset) : base(command, dataset)
        {
        }
    }

    public class DicomResponse
    {
        internal DicomResponse(DicomRequest request, ushort commandField, DicomStatus status)
        {
            Request = request;
            CommandField = commandField;
            Status = status;
        }

        internal DicomRequest Request { get; }
        internal ushort CommandField { get; }
        internal DicomStatus Status { get; }
        public DicomDataset Dataset { get; set; }
    }

    public class DicomCFindResponse : DicomResponse
    {
        public DicomCFindResponse(DicomCFindRequest request, DicomStatus status) : base(request, 0x8020, status)
        {
        }
    }

    public class DicomCEchoResponse : DicomResponse
    {
        public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status) : base(request, 0x8030, status)
        {
        }
    }

    /// <summary>Listens on its port from its construction on and serves each connection with a new T.</summary>
    public class DicomServer<T> where T : DicomService, IDicomServiceProvider
    {
        private readonly TcpListener listener;

        public DicomServer(int port)
        {
            listener = TcpListener.Create(port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    var service = (T)Activator.CreateInstance(typeof(T), new TcpStream(client), Encoding.ASCII, (Logger)null);
                    new Thread(service.Run) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stop ends the listener and with it this loop.
            }
        }

        public void Stop() => listener.Stop();

        private class TcpStream : INetworkStream
        {
            private readonly TcpClient client;

            internal TcpStream(TcpClient client)
            {
                this.client = client;
            }

            public Stream AsStream() => client.GetStream();
        }
    }

    /// <summary>
    /// One association: reads its PDUs, hands them to the provider that derives from this class and
    /// sends the provider's answers, each response in order.
    /// </summary>
    public abstract class DicomService
    {
        internal static readonly DicomTag AffectedSOPClassUID = new DicomTag(0x0000, 0x0002, "UI");
        private static readonly DicomTag CommandGroupLength = new DicomTag(0x0000, 0x0000, "UL");
        private static readonly DicomTag CommandField = new DicomTag(0x0000, 0x0100, "US");
        private static readonly DicomTag MessageID = new DicomTag(0x0000, 0x0110, "US");
        private static readonly DicomTag MessageIDBeingRespondedTo = new DicomTag(0x0000, 0x0120, "US");
        private static readonly DicomTag CommandDataSetType = new DicomTag(0x0000, 0x0800, "US");
        private static readonly DicomTag Status = new DicomTag(0x0000, 0x0900, "US");
        private const ushort NoDataSet = 0x0101;
        private const int MaximumPDULength = 16384;
        private const string ImplementationClassUID = "2.25.194963405718244531297541256394532125467";

        private readonly Stream stream;
        private readonly MemoryStream commandFragments = new MemoryStream();
        private readonly MemoryStream dataFragments = new MemoryStream();
        private DicomAssociation association;
        private DicomDataset command;

        /// <summary>
        /// The fallback encoding and the logger are ignored here; fo-dicom uses the fallback
        /// encoding for text when a data set names no character set, and logs through the logger.
        /// </summary>
        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Logger log)
        {
            this.stream = stream.AsStream();
        }

        internal void Run()
        {
            var provider = (IDicomServiceProvider)this;
            Exception error = null;
            try
            {
                var header = new byte[6];
                while (stream.ReadAtLeast(header, 6, false) == 6)
                {
                    var pdu = new byte[BigEndian(header, 2, 4)];
                    stream.ReadExactly(pdu);
                    // Only association requests, data, release requests and aborts are acted on,
                    // and any other PDU is read and dropped; fo-dicom's service also handles the
                    // associate accept and reject and the release reply.
                    if (header[0] == 0x01)
                        provider.OnReceiveAssociationRequest(association = ReadAssociation(pdu));
                    else if (header[0] == 0x04)
                        ReadData(pdu);
                    else if (header[0] == 0x05)
                        provider.OnReceiveAssociationReleaseRequest();
                    else if (header[0] == 0x07)
                    {
                        provider.OnReceiveAbort((DicomAbortSource)pdu[2], (DicomAbortReason)pdu[3]);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            stream.Dispose();
            provider.OnConnectionClosed(error);
        }

        private static uint BigEndian(byte[] data, int offset, int count)
        {
            uint value = 0;
            for (var i = 0; i < count; i++)
                value = value << 8 | data[offset + i];
            return value;
        }

        private static byte[] BigEndian(uint value, int count) => Enumerable.Range(0, count).Select(i => (byte)(value >> 8 * (count - 1 - i))).ToArray();

        /// <summary>An item or sub-item of PS3.8 9.3: type, reserved byte, two-byte length, value.</summary>
        private static byte[] Item(byte type, byte[] value) => [type, 0, .. BigEndian((uint)value.Length, 2), .. value];

        private static byte[] Item(byte type, string value) => Item(type, Encoding.ASCII.GetBytes(value));

        /// <summary>Reads an A-ASSOCIATE-RQ (PS3.8 9.3.2): the AE titles, presentation contexts and maximum PDU length.</summary>
        private static DicomAssociation ReadAssociation(byte[] pdu)
        {
            var association = new DicomAssociation { CalledAE = Encoding.ASCII.GetString(pdu, 4, 16).Trim(), Titles = pdu[4..36] };
            // Of the user information sub-items only the maximum length is read; role selection,
            // extended negotiation and user identity, which fo-dicom parses, are passed over.
            for (int i = 68, end; i < pdu.Length; i = end)
            {
                end = i + 4 + (int)BigEndian(pdu, i + 2, 2);
                if (pdu[i] == 0x20)
                {
                    var context = new DicomPresentationContext(pdu[i + 4]);
                    for (var j = i + 8; j < end; j += 4 + (int)BigEndian(pdu, j + 2, 2))
                    {
                        var uid = Encoding.ASCII.GetString(pdu, j + 4, (int)BigEndian(pdu, j + 2, 2)).TrimEnd('\0', ' ');
                        if (pdu[j] == 0x30)
                            context.AbstractSyntax = new DicomUID(uid);
                        else if (pdu[j] == 0x40)
                            context.Proposed.Add(new DicomTransferSyntax(uid));
                    }
                    association.PresentationContexts.Add(context);
                }
                else if (pdu[i] == 0x50)
                    for (var j = i + 4; j < end; j += 4 + (int)BigEndian(pdu, j + 2, 2))
                        if (pdu[j] == 0x51)
                            association.MaximumPDULength = BigEndian(pdu, j + 4, 4);
            }
            return association;
        }

        private void SendPdu(byte type, byte[] value)
        {
            stream.Write([type, 0, .. BigEndian((uint)value.Length, 4), .. value]);
        }

        /// <summary>
        /// Answers with an A-ASSOCIATE-AC (PS3.8 9.3.3): each presentation context with its result,
        /// and the maximum PDU length and implementation class UID.
        /// </summary>
        protected void SendAssociationAccept(DicomAssociation association)
        {
            var pdu = new List<byte> { 0, 1, 0, 0 };
            pdu.AddRange(association.Titles);
            pdu.AddRange(new byte[32]);
            pdu.AddRange(Item(0x10, "1.2.840.10008.3.1.1.1"));
            foreach (var context in association.PresentationContexts)
                pdu.AddRange(Item(0x21, [context.ID, 0, context.Result, 0, .. Item(0x40, (context.AcceptedTransferSyntax ?? context.Proposed[0]).UID)]));
            pdu.AddRange(Item(0x50, [.. Item(0x51, BigEndian(MaximumPDULength, 4)), .. Item(0x52, ImplementationClassUID)]));
            SendPdu(0x02, pdu.ToArray());
        }

        protected void SendAssociationReject(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            SendPdu(0x03, [0, (byte)result, (byte)source, (byte)reason]);
        }

        protected void SendAssociationReleaseResponse()
        {
            SendPdu(0x06, new byte[4]);
        }

        /// <summary>
        /// Joins the fragments of a P-DATA-TF (PS3.8 9.3.5) into the command, in implicit VR little
        /// endian, and its data set, in the context's transfer syntax; a complete message goes to the
        /// provider.
        /// </summary>
        private void ReadData(byte[] pdu)
        {
            for (var i = 0; i < pdu.Length; i += 4 + (int)BigEndian(pdu, i, 4))
            {
                var context = association.PresentationContexts.First(c => c.ID == pdu[i + 4]);
                var isCommand = (pdu[i + 5] & 1) == 1;
                var fragments = isCommand ? commandFragments : dataFragments;
                fragments.Write(pdu, i + 6, (int)BigEndian(pdu, i, 4) - 2);
                if ((pdu[i + 5] & 2) == 0)
                    continue;
                var data = fragments.ToArray();
                fragments.SetLength(0);
                DicomDataset dataset = null;
                if (isCommand)
                {
                    command = new DicomReader(data, DicomTransferSyntax.ImplicitVRLittleEndian).ReadDataset(data.Length);
                    if (command.Get<ushort>(CommandDataSetType) != NoDataSet)
                        continue;
                }
                else
                    dataset = new DicomReader(data, context.AcceptedTransferSyntax).ReadDataset(data.Length);
                Dispatch(context, command, dataset);
            }
        }

        private void Dispatch(DicomPresentationContext context, DicomDataset command, DicomDataset dataset)
        {
            var field = command.Get<ushort>(CommandField);
            // Only C-ECHO and C-FIND are dispatched, and other commands get no reply; fo-dicom
            // also hands C-STORE, C-MOVE, C-GET and the N- requests to their provider interfaces.
            if (field == 0x0030)
                Send(context, ((IDicomCEchoProvider)this).OnCEchoRequest(new DicomCEchoRequest(command, dataset)));
            else if (field == 0x0020)
                foreach (var response in ((IDicomCFindProvider)this).OnCFindRequest(new DicomCFindRequest(command, dataset)) ?? [])
                    Send(context, response);
        }

        private static DicomElement Number(DicomTag tag, string vr, uint value) => new DicomElement(tag, vr, BitConverter.GetBytes(value)[..(vr == "US" ? 2 : 4)]);

        /// <summary>Sends the response's command (PS3.7 9.3, 9.1.2) and, where it has one, its data set.</summary>
        private void Send(DicomPresentationContext context, DicomResponse response)
        {
            var message = new DicomDataset()
                .Add(new DicomElement(AffectedSOPClassUID, "UI", Encoding.ASCII.GetBytes(response.Request.SOPClassUID.UID)))
                .Add(Number(CommandField, "US", response.CommandField))
                .Add(Number(MessageIDBeingRespondedTo, "US", response.Request.Command.Get<ushort>(MessageID)))
                .Add(Number(CommandDataSetType, "US", response.Dataset == null ? NoDataSet : 0x0001u))
                .Add(Number(Status, "US", response.Status.Code));
            var length = DicomWriter.Write(message, DicomTransferSyntax.ImplicitVRLittleEndian).Length;
            SendData(context, 1, DicomWriter.Write(message.Add(Number(CommandGroupLength, "UL", (uint)length)), DicomTransferSyntax.ImplicitVRLittleEndian));
            if (response.Dataset != null)
                SendData(context, 0, DicomWriter.Write(response.Dataset, context.AcceptedTransferSyntax));
        }

        /// <summary>Sends a message in P-DATA-TF fragments no longer than the peer's maximum PDU length allows.</summary>
        private void SendData(DicomPresentationContext context, byte control, byte[] message)
        {
            var size = association.MaximumPDULength == 0 ? message.Length : (int)association.MaximumPDULength - 6;
            for (var offset = 0; ; offset += size)
            {
                var count = Math.Min(size, message.Length - offset);
                var last = offset + count >= message.Length;
                SendPdu(0x04, [.. BigEndian((uint)count + 2, 4), context.ID, (byte)(control | (last ? 2 : 0)), .. message.AsSpan(offset, count)]);
                if (last)
                    break;
            }
        }
    }
}
