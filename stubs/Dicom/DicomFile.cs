// Stand-in for fo-dicom 3's DicomFile and the encoding of data sets (PS3.5, PS3.10), which no
// registry here serves. Written from its callers and the standard, not from fo-dicom.
using System;
using System.IO;
using System.Text;

namespace Dicom
{
    public class DicomFile
    {
        public DicomDataset Dataset { get; private set; } = new DicomDataset();

        /// <summary>
        /// Reads a Part 10 file: the 128-byte preamble, "DICM", the meta group in explicit VR little
        /// endian, then the data set in the transfer syntax that the meta group names.
        /// </summary>
        public static DicomFile Open(string fileName)
        {
            var data = File.ReadAllBytes(fileName);
            if (data.Length < 132 || Encoding.ASCII.GetString(data, 128, 4) != "DICM")
                throw new InvalidDataException(fileName + " is not a DICOM file");
            var meta = new DicomReader(data, DicomTransferSyntax.ExplicitVRLittleEndian) { Position = 132 };
            var syntax = new DicomTransferSyntax(meta.ReadDataset(data.Length, true).Get<string>(DicomTag.TransferSyntaxUID));
            // A deflated transfer syntax is parsed as if it were uncompressed explicit VR little
            // endian; fo-dicom inflates such a data set first.
            var reader = new DicomReader(data, syntax) { Position = meta.Position };
            return new DicomFile { Dataset = reader.ReadDataset(data.Length) };
        }
    }

    /// <summary>The VRs whose length takes four bytes in explicit VR, and their byte order.</summary>
    internal static class DicomVR
    {
        internal static bool HasLongLength(string vr) => "OB OD OF OL OV OW SQ SV UC UN UR UT UV".Contains(vr);

        /// <summary>The size of the numbers whose bytes swap between little and big endian.</summary>
        internal static int SwapUnit(string vr)
        {
            switch (vr)
            {
                case "US": case "SS": case "OW": case "AT": return 2;
                case "UL": case "SL": case "FL": case "OF": case "OL": return 4;
                case "FD": case "OD": case "SV": case "UV": case "OV": return 8;
                default: return 1;
            }
        }

        internal static byte[] Swap(byte[] value, string vr)
        {
            var unit = SwapUnit(vr);
            for (var i = 0; unit > 1 && i + unit <= value.Length; i += unit)
                Array.Reverse(value, i, unit);
            return value;
        }
    }

    internal class DicomReader
    {
        private const uint UndefinedLength = 0xFFFFFFFF;
        private readonly byte[] data;
        private readonly DicomTransferSyntax syntax;

        internal DicomReader(byte[] data, DicomTransferSyntax syntax)
        {
            this.data = data;
            this.syntax = syntax;
        }

        internal int Position { get; set; }

        private byte[] Bytes(int count, bool swap)
        {
            var value = new byte[count];
            Array.Copy(data, Position, value, 0, count);
            Position += count;
            if (swap && syntax.IsBigEndian)
                Array.Reverse(value);
            return value;
        }

        private ushort U16() => BitConverter.ToUInt16(Bytes(2, true), 0);

        private uint U32() => BitConverter.ToUInt32(Bytes(4, true), 0);

        /// <summary>
        /// Reads elements up to end, or up to the item delimitation of an item of undefined length;
        /// metaOnly stops before the first element past group 0002.
        /// </summary>
        internal DicomDataset ReadDataset(int end, bool metaOnly = false)
        {
            var dataset = new DicomDataset();
            while (Position < end)
            {
                var group = U16();
                var element = U16();
                if (metaOnly && group != 0x0002)
                {
                    Position -= 4;
                    break;
                }
                if (group == 0xFFFE)
                {
                    U32();
                    if (element == 0xE00D)
                        break;
                    continue;
                }
                var tag = new DicomTag(group, element, null);
                string vr;
                uint length;
                if (syntax.IsExplicitVR)
                {
                    vr = Encoding.ASCII.GetString(Bytes(2, false));
                    if (DicomVR.HasLongLength(vr))
                    {
                        Position += 2;
                        length = U32();
                    }
                    else
                        length = U16();
                }
                else
                {
                    vr = DicomTag.VROf(tag.Key);
                    length = U32();
                }

                // An undefined-length element that is neither SQ nor UN is skipped and left out of
                // the data set; fo-dicom keeps encapsulated pixel data as a fragment sequence.
                if (vr == "SQ" || length == UndefinedLength && vr == "UN")
                    dataset.Add(ReadSequence(tag, length));
                else if (length == UndefinedLength)
                    SkipFragments();
                else
                    dataset.Add(DicomElement.Create(tag, vr, DicomVR.Swap(Bytes((int)length, false), syntax.IsBigEndian ? vr : "")));
            }
            return dataset;
        }

        private DicomSequence ReadSequence(DicomTag tag, uint length)
        {
            var sequence = new DicomSequence(tag);
            var end = length == UndefinedLength ? data.Length : Position + (int)length;
            while (Position < end)
            {
                U16();
                var element = U16();
                var itemLength = U32();
                if (element == 0xE0DD)
                    break;
                sequence.Items.Add(ReadDataset(itemLength == UndefinedLength ? data.Length : Position + (int)itemLength));
            }
            return sequence;
        }

        /// <summary>Passes over encapsulated pixel data, item by item, to its sequence delimitation.</summary>
        private void SkipFragments()
        {
            while (Position < data.Length)
            {
                U16();
                var element = U16();
                Position += (int)U32();
                if (element == 0xE0DD)
                    break;
            }
        }
    }
}

namespace Dicom
{
    /// <summary>
    /// Writes a data set tags ascending, values padded to even length, sequences and their items
    /// with undefined length.
    /// </summary>
    internal class DicomWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly DicomTransferSyntax syntax;

        internal DicomWriter(DicomTransferSyntax syntax)
        {
            this.syntax = syntax;
        }

        internal static byte[] Write(DicomDataset dataset, DicomTransferSyntax syntax)
        {
            var writer = new DicomWriter(syntax);
            writer.WriteDataset(dataset);
            return writer.stream.ToArray();
        }

        private void Number(byte[] value)
        {
            if (syntax.IsBigEndian)
                Array.Reverse(value);
            stream.Write(value);
        }

        private void Header(ushort group, ushort element, string vr, uint length)
        {
            Number(BitConverter.GetBytes(group));
            Number(BitConverter.GetBytes(element));
            if (vr != null && syntax.IsExplicitVR)
            {
                stream.Write(Encoding.ASCII.GetBytes(vr));
                if (!DicomVR.HasLongLength(vr))
                {
                    Number(BitConverter.GetBytes((ushort)length));
                    return;
                }
                stream.Write(new byte[2]);
            }
            Number(BitConverter.GetBytes(length));
        }

        private void WriteDataset(DicomDataset dataset)
        {
            foreach (var item in dataset.Items.Values)
            {
                if (item is DicomSequence sequence)
                {
                    Header(item.Tag.Group, item.Tag.Element, "SQ", 0xFFFFFFFF);
                    foreach (var child in sequence.Items)
                    {
                        Header(0xFFFE, 0xE000, null, 0xFFFFFFFF);
                        WriteDataset(child);
                        Header(0xFFFE, 0xE00D, null, 0);
                    }
                    Header(0xFFFE, 0xE0DD, null, 0);
                    continue;
                }
                var value = ((DicomElement)item).Data;
                if (value.Length % 2 == 1)
                    value = [.. value, (byte)(item.VR == "UI" || item.VR == "OB" || item.VR == "UN" ? 0 : ' ')];
                Header(item.Tag.Group, item.Tag.Element, item.VR, (uint)value.Length);
                stream.Write(DicomVR.Swap((byte[])value.Clone(), syntax.IsBigEndian ? item.VR : ""));
            }
        }
    }
}
