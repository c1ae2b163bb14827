// Stand-in for fo-dicom (FellowOakDicom), which NuGet does not serve here: only the members that
// src/DicomService.cs calls, written from those callers. Datasets are read and written in Implicit
// and Explicit VR Little Endian, keeping every element as received so that a file can be saved whole.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FellowOakDicom
{
    public class DicomTag
    {
        public static readonly DicomTag PatientID = new(0x0010, 0x0020, "LO");
        public static readonly DicomTag PatientName = new(0x0010, 0x0010, "PN");
        public static readonly DicomTag PatientSex = new(0x0010, 0x0040, "CS");
        public static readonly DicomTag PatientBirthDate = new(0x0010, 0x0030, "DA");
        public static readonly DicomTag StudyInstanceUID = new(0x0020, 0x000D, "UI");
        public static readonly DicomTag StudyDate = new(0x0008, 0x0020, "DA");
        public static readonly DicomTag StudyDescription = new(0x0008, 0x1030, "LO");
        public static readonly DicomTag SeriesInstanceUID = new(0x0020, 0x000E, "UI");
        public static readonly DicomTag SeriesNumber = new(0x0020, 0x0011, "IS");
        public static readonly DicomTag SOPInstanceUID = new(0x0008, 0x0018, "UI");
        public static readonly DicomTag SOPClassUID = new(0x0008, 0x0016, "UI");
        public static readonly DicomTag InstanceNumber = new(0x0020, 0x0013, "IS");
        public static readonly DicomTag Modality = new(0x0008, 0x0060, "CS");
        internal static readonly DicomTag QueryRetrieveLevel = new(0x0008, 0x0052, "CS");

        internal readonly uint Key;
        internal readonly string VR;

        internal DicomTag(ushort group, ushort element, string vr)
        {
            Key = (uint)group << 16 | element;
            VR = vr;
        }
    }

    public class DicomUID
    {
        public string UID { get; }

        private DicomUID(string uid) => UID = uid;

        public static DicomUID Parse(string uid) => new DicomUID(uid);

        public override string ToString() => UID;
    }

    public class DicomTransferSyntax
    {
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new("1.2.840.10008.1.2.1", true);
        internal static readonly DicomTransferSyntax ImplicitVRLittleEndian = new("1.2.840.10008.1.2", false);

        internal readonly string UID;
        internal readonly bool IsExplicitVR;

        private DicomTransferSyntax(string uid, bool isExplicitVR)
        {
            UID = uid;
            IsExplicitVR = isExplicitVR;
        }

        internal static DicomTransferSyntax Parse(string uid) =>
            uid == ImplicitVRLittleEndian.UID ? ImplicitVRLittleEndian : uid == ExplicitVRLittleEndian.UID ? ExplicitVRLittleEndian
            : throw new NotSupportedException("Transfer syntax " + uid + " is not supported");
    }

    public class DicomDataset
    {
        // The VRs whose explicit header has two reserved bytes and a 4-byte length.
        private static readonly string[] LongVRs = ["OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV"];

        private record Element(string VR, byte[] Value, bool UndefinedLength);

        private readonly SortedDictionary<uint, Element> elements = new();

        // The syntax the dataset was read in, and is written in by DicomFile.Save.
        internal DicomTransferSyntax Syntax = DicomTransferSyntax.ExplicitVRLittleEndian;

        public bool Contains(DicomTag tag) => elements.ContainsKey(tag.Key);

        public string GetString(DicomTag tag)
        {
            if (!elements.TryGetValue(tag.Key, out var element))
            {
                // A missing tag throws KeyNotFoundException here, whereas fo-dicom throws its
                // DicomDataException.
                throw new KeyNotFoundException($"Tag {tag.Key:X8} not found in the dataset");
            }

            return Encoding.Latin1.GetString(element.Value).Trim(' ', '\0');
        }

        public T GetSingleValue<T>(DicomTag tag)
        {
            string value = Contains(tag) ? GetString(tag).Split('\\')[0] : "";
            if (value.Length == 0)
            {
                throw new InvalidOperationException($"Tag {tag.Key:X8} has no value");
            }

            // The value is cast, not converted, so only T = string works and GetSingleValue<int>
            // throws InvalidCastException, whereas fo-dicom converts the value to the requested
            // type.
            return (T)(object)value;
        }

        public DicomDataset Add(DicomTag tag, params string[] values)
        {
            if (Contains(tag))
            {
                throw new InvalidOperationException($"Tag {tag.Key:X8} is already in the dataset");
            }

            return AddOrUpdate(tag, values);
        }

        public DicomDataset AddOrUpdate(DicomTag tag, params string[] values)
        {
            string text = string.Join('\\', (values ?? Array.Empty<string>()).Select(v => v ?? ""));
            if (text.Length % 2 == 1)
            {
                text += tag.VR == "UI" ? '\0' : ' ';
            }

            elements[tag.Key] = new Element(tag.VR, Encoding.Latin1.GetBytes(text), false);
            return this;
        }

        internal void Set(uint key, string vr, byte[] value) => elements[key] = new Element(vr, value, false);

        internal void SetUS(uint key, int value) => Set(key, "US", BitConverter.GetBytes((ushort)value));

        internal void SetUI(uint key, string uid) => Set(key, "UI", Encoding.ASCII.GetBytes(uid.Length % 2 == 1 ? uid + '\0' : uid));

        internal ushort? GetUS(uint key) => elements.TryGetValue(key, out var e) ? BitConverter.ToUInt16(e.Value) : null;

        internal string GetUI(uint key) => elements.TryGetValue(key, out var e) ? Encoding.ASCII.GetString(e.Value).TrimEnd('\0', ' ') : null;

        internal static DicomDataset Read(byte[] data, DicomTransferSyntax syntax)
        {
            var dataset = new DicomDataset { Syntax = syntax };
            int pos = 0;
            while (pos < data.Length)
            {
                uint key = ReadElement(data, ref pos, syntax.IsExplicitVR, out var element);
                dataset.elements[key] = element;
            }

            return dataset;
        }

        // Reads one element at pos. A value of undefined length (a sequence, encapsulated pixel data)
        // is kept as its raw bytes up to and including its sequence delimitation item.
        private static uint ReadElement(byte[] data, ref int pos, bool explicitVR, out Element element)
        {
            uint key = ReadTag(data, pos);
            pos += 4;
            string vr = null;
            uint length;
            if (explicitVR && key >> 16 != 0xFFFE)
            {
                vr = Encoding.ASCII.GetString(data, pos, 2);
                bool longVR = LongVRs.Contains(vr);
                length = longVR ? BitConverter.ToUInt32(data, pos + 4) : BitConverter.ToUInt16(data, pos + 2);
                pos += longVR ? 8 : 4;
            }
            else
            {
                length = BitConverter.ToUInt32(data, pos);
                pos += 4;
            }

            int start = pos;
            bool undefined = length == 0xFFFFFFFF;
            pos = undefined ? SkipItems(data, pos, explicitVR && vr != "UN") : pos + (int)length;
            element = new Element(vr, data[start..pos], undefined);
            return key;
        }

        private static int SkipItems(byte[] data, int pos, bool explicitVR)
        {
            while (true)
            {
                uint key = ReadTag(data, pos);
                uint length = BitConverter.ToUInt32(data, pos + 4);
                pos += 8;
                if (key == 0xFFFEE0DD)
                {
                    return pos;
                }

                if (length != 0xFFFFFFFF)
                {
                    pos += (int)length;
                    continue;
                }

                while (ReadTag(data, pos) != 0xFFFEE00D)
                {
                    ReadElement(data, ref pos, explicitVR, out _);
                }

                pos += 8;
            }
        }

        private static uint ReadTag(byte[] data, int pos) => (uint)BitConverter.ToUInt16(data, pos) << 16 | BitConverter.ToUInt16(data, pos + 2);

        internal byte[] Write(bool explicitVR)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            foreach (var (key, element) in elements)
            {
                writer.Write((ushort)(key >> 16));
                writer.Write((ushort)key);
                uint length = element.UndefinedLength ? 0xFFFFFFFF : (uint)element.Value.Length;
                if (explicitVR)
                {
                    string vr = element.VR ?? "UN";
                    writer.Write(Encoding.ASCII.GetBytes(vr));
                    if (LongVRs.Contains(vr))
                    {
                        writer.Write((ushort)0);
                        writer.Write(length);
                    }
                    else
                    {
                        writer.Write((ushort)length);
                    }
                }
                else
                {
                    writer.Write(length);
                }

                writer.Write(element.Value);
            }

            return stream.ToArray();
        }

        // Writes a group (the command group 0000, or the file meta group 0002) led by its group length.
        internal byte[] WriteGroup(ushort group, bool explicitVR)
        {
            byte[] body = Write(explicitVR);
            Set((uint)group << 16, "UL", BitConverter.GetBytes(body.Length));
            return Write(explicitVR);
        }
    }

    public class DicomFile
    {
        internal const string ImplementationClassUID = "2.25.305828488182844573940810416166386851234";

        private readonly DicomDataset dataset;

        public DicomFile(DicomDataset dataset) => this.dataset = dataset;

        // Writes a Part 10 file: preamble, "DICM", the file meta group, then the dataset in its syntax.
        public void Save(string fileName)
        {
            var meta = new DicomDataset();
            meta.Set(0x00020001, "OB", [0, 1]);
            meta.SetUI(0x00020002, dataset.GetString(DicomTag.SOPClassUID));
            meta.SetUI(0x00020003, dataset.GetString(DicomTag.SOPInstanceUID));
            meta.SetUI(0x00020010, dataset.Syntax.UID);
            meta.SetUI(0x00020012, ImplementationClassUID);

            using var file = File.Create(fileName);
            file.Write(new byte[128]);
            file.Write("DICM"u8);
            file.Write(meta.WriteGroup(0x0002, true));
            file.Write(dataset.Write(dataset.Syntax.IsExplicitVR));
        }
    }
}
