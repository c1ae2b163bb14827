// Stand-in for fo-dicom (FellowOakDicom), which NuGet does not serve here: a DICOM upper layer client
// (PS3.8) with only the members that src/DicomService.cs calls, written from those callers.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FellowOakDicom.Network.Client
{
    public interface IDicomClient
    {
        Func<DicomCStoreRequest, Task<DicomCStoreResponse>> OnCStoreRequest { get; set; }

        Task AddRequestAsync(DicomRequest request);

        Task SendAsync();
    }

    public static class DicomClientFactory
    {
        public static IDicomClient Create(string host, int port, bool useTls, string callingAe, string calledAe) =>
            new DicomClient(host, port, useTls, callingAe, calledAe);
    }

    internal class DicomClient(string host, int port, bool useTls, string callingAe, string calledAe) : IDicomClient
    {
        private const string ApplicationContextUID = "1.2.840.10008.3.1.1.1";
        private const uint MaxPduLength = 65536;

        private readonly List<DicomRequest> requests = [];
        private readonly Dictionary<byte, DicomTransferSyntax> accepted = [];
        private Stream stream;
        private ushort messageId;

        public Func<DicomCStoreRequest, Task<DicomCStoreResponse>> OnCStoreRequest { get; set; }

        public Task AddRequestAsync(DicomRequest request)
        {
            requests.Add(request);
            return Task.CompletedTask;
        }

        // Sends the requests added since the last call on one association, then releases it.
        public async Task SendAsync()
        {
            var sending = requests.ToList();
            requests.Clear();
            accepted.Clear();

            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port);
            stream = tcp.GetStream();
            if (useTls)
            {
                var ssl = new SslStream(stream);
                await ssl.AuthenticateAsClientAsync(host);
                stream = ssl;
            }

            await using (stream)
            {
                var contexts = sending.Where(r => r.PresentationContext != null).Select(r => r.PresentationContext).ToList();
                byte id = 1;
                foreach (var sopClassUid in sending.Select(r => r.SOPClassUID).Distinct())
                {
                    while (contexts.Any(c => c.ID == id))
                    {
                        id += 2;
                    }

                    var pc = new DicomPresentationContext(id, DicomUID.Parse(sopClassUid), true, false);
                    pc.AddTransferSyntax(DicomTransferSyntax.ExplicitVRLittleEndian);
                    pc.AddTransferSyntax(DicomTransferSyntax.ImplicitVRLittleEndian);
                    contexts.Add(pc);
                }

                await AssociateAsync(contexts);
                foreach (var request in sending)
                {
                    var pc = contexts.FirstOrDefault(c => c.AbstractSyntax.UID == request.SOPClassUID && accepted.ContainsKey(c.ID))
                        ?? throw new IOException("No presentation context was accepted for " + request.SOPClassUID);
                    await SendRequestAsync(request, pc.ID);
                }

                await WritePduAsync(0x05, new byte[4]);
                var (type, _) = await ReadPduAsync();
                if (type != 0x06)
                {
                    throw new IOException("The association was not released");
                }
            }
        }

        private async Task AssociateAsync(List<DicomPresentationContext> contexts)
        {
            var rq = new MemoryStream();
            WriteUInt16(rq, 1);
            WriteUInt16(rq, 0);
            rq.Write(Encoding.ASCII.GetBytes(calledAe.PadRight(16)[..16]));
            rq.Write(Encoding.ASCII.GetBytes(callingAe.PadRight(16)[..16]));
            rq.Write(new byte[32]);
            WriteItem(rq, 0x10, Encoding.ASCII.GetBytes(ApplicationContextUID));

            var userInfo = new MemoryStream();
            var maxLength = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(maxLength, MaxPduLength);
            WriteItem(userInfo, 0x51, maxLength);
            WriteItem(userInfo, 0x52, Encoding.ASCII.GetBytes(DicomFile.ImplementationClassUID));
            foreach (var pc in contexts)
            {
                var item = new MemoryStream();
                item.Write([pc.ID, 0, 0, 0]);
                WriteItem(item, 0x30, Encoding.ASCII.GetBytes(pc.AbstractSyntax.UID));
                foreach (var ts in pc.TransferSyntaxes)
                {
                    WriteItem(item, 0x40, Encoding.ASCII.GetBytes(ts.UID));
                }

                WriteItem(rq, 0x20, item.ToArray());

                // SCU/SCP role selection, for a context on which this side also acts as the provider.
                if (pc.ProviderRole)
                {
                    var role = new MemoryStream();
                    WriteUInt16(role, pc.AbstractSyntax.UID.Length);
                    role.Write(Encoding.ASCII.GetBytes(pc.AbstractSyntax.UID));
                    role.Write([(byte)(pc.UserRole ? 1 : 0), 1]);
                    WriteItem(userInfo, 0x54, role.ToArray());
                }
            }

            WriteItem(rq, 0x50, userInfo.ToArray());
            await WritePduAsync(0x01, rq.ToArray());

            var (type, body) = await ReadPduAsync();
            if (type == 0x03)
            {
                throw new IOException($"Association rejected: result {body[1]}, source {body[2]}, reason {body[3]}");
            }

            if (type != 0x02)
            {
                throw new IOException("Association refused with PDU type " + type);
            }

            // Presentation context items (0x21) follow the fixed 68 bytes; result 0 is acceptance.
            for (int pos = 68; pos < body.Length; pos += 4 + BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(pos + 2)))
            {
                if (body[pos] == 0x21 && body[pos + 6] == 0)
                {
                    int length = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(pos + 10));
                    accepted[body[pos + 4]] = DicomTransferSyntax.Parse(Encoding.ASCII.GetString(body, pos + 12, length).TrimEnd('\0', ' '));
                }
            }
        }

        private async Task SendRequestAsync(DicomRequest request, byte pcid)
        {
            var command = Command(request.SOPClassUID, request.CommandField, 0x00000110, ++messageId, request.Dataset != null);
            if (request.CommandField != 0x0030)
            {
                command.SetUS(0x00000700, (int)request.Priority);
            }

            await WritePdvAsync(pcid, 0x03, command.WriteGroup(0x0000, false));
            if (request.Dataset != null)
            {
                await WritePdvAsync(pcid, 0x02, request.Dataset.Write(accepted[pcid].IsExplicitVR));
            }

            // Responses come until the final (non-pending) status; a C-GET's C-STORE sub-operations
            // arrive on the same association in between.
            while (true)
            {
                var (context, received, data) = await ReadMessageAsync();
                if (received.GetUS(0x00000100) == 0x0001)
                {
                    await AnswerCStoreAsync(context, received, data);
                    continue;
                }

                var response = new DicomResponse
                {
                    Status = new DicomStatus(received.GetUS(0x00000900) ?? 0xC000),
                    Dataset = data == null ? null : DicomDataset.Read(data, accepted[context])
                };
                request.OnResponseReceived?.Invoke(request, response);
                if (!response.Status.IsPending)
                {
                    return;
                }
            }
        }

        private async Task AnswerCStoreAsync(byte context, DicomDataset command, byte[] data)
        {
            var request = new DicomCStoreRequest(command.GetUI(0x00000002), command.GetUI(0x00001000), command.GetUS(0x00000110) ?? 0,
                data == null ? null : DicomDataset.Read(data, accepted[context]));
            var response = OnCStoreRequest == null ? new DicomCStoreResponse(request, DicomStatus.ProcessingFailure) : await OnCStoreRequest(request);

            var reply = Command(request.SOPClassUID, 0x8001, 0x00000120, request.MessageID, false);
            reply.SetUS(0x00000900, response.Status.Code);
            reply.SetUI(0x00001000, request.SOPInstanceUID.UID);
            await WritePdvAsync(context, 0x03, reply.WriteGroup(0x0000, false));
        }

        private static DicomDataset Command(string sopClassUid, int commandField, uint messageIdTag, int id, bool hasDataset)
        {
            var command = new DicomDataset();
            command.SetUI(0x00000002, sopClassUid);
            command.SetUS(0x00000100, commandField);
            command.SetUS(messageIdTag, id);
            command.SetUS(0x00000800, hasDataset ? 0x0102 : 0x0101);
            return command;
        }

        // Reads P-DATA-TF PDUs until one whole message (its command, and its dataset if it has one) is in.
        private async Task<(byte Context, DicomDataset Command, byte[] Data)> ReadMessageAsync()
        {
            var commandBytes = new MemoryStream();
            var dataBytes = new MemoryStream();
            DicomDataset command = null;
            while (true)
            {
                var (type, body) = await ReadPduAsync();
                if (type != 0x04)
                {
                    throw new IOException(type == 0x07 ? "Association aborted" : "Unexpected PDU type " + type);
                }

                for (int pos = 0; pos < body.Length;)
                {
                    int length = (int)BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(pos));
                    byte context = body[pos + 4];
                    byte control = body[pos + 5];
                    bool isCommand = (control & 1) != 0;
                    (isCommand ? commandBytes : dataBytes).Write(body, pos + 6, length - 2);
                    pos += 4 + length;
                    if ((control & 2) == 0)
                    {
                        continue;
                    }

                    if (!isCommand)
                    {
                        return (context, command, dataBytes.ToArray());
                    }

                    command = DicomDataset.Read(commandBytes.ToArray(), DicomTransferSyntax.ImplicitVRLittleEndian);
                    if (command.GetUS(0x00000800) == 0x0101)
                    {
                        return (context, command, null);
                    }
                }
            }
        }

        /// <summary>
        /// Each command or dataset goes out as one PDV in one PDU, whatever maximum PDU length the
        /// peer announced, whereas fo-dicom splits PDVs into fragments that fit the negotiated
        /// maximum.
        /// </summary>
        private Task WritePdvAsync(byte pcid, byte control, byte[] fragment)
        {
            var body = new byte[6 + fragment.Length];
            BinaryPrimitives.WriteUInt32BigEndian(body, (uint)fragment.Length + 2);
            body[4] = pcid;
            body[5] = control;
            fragment.CopyTo(body, 6);
            return WritePduAsync(0x04, body);
        }

        private async Task WritePduAsync(byte type, byte[] body)
        {
            var header = new byte[6];
            header[0] = type;
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(2), (uint)body.Length);
            await stream.WriteAsync(header);
            await stream.WriteAsync(body);
            await stream.FlushAsync();
        }

        private async Task<(byte Type, byte[] Body)> ReadPduAsync()
        {
            var header = new byte[6];
            await stream.ReadExactlyAsync(header);
            var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2))];
            await stream.ReadExactlyAsync(body);
            return (header[0], body);
        }

        private static void WriteItem(Stream target, byte type, byte[] value)
        {
            target.Write([type, 0]);
            WriteUInt16(target, value.Length);
            target.Write(value);
        }

        private static void WriteUInt16(Stream target, int value) => target.Write([(byte)(value >> 8), (byte)value]);
    }
}
