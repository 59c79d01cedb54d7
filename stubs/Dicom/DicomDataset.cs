// Stand-in for fo-dicom 3's data model (namespace Dicom), which no registry here serves. Written
// from its callers and the DICOM standard (PS3.5, PS3.6), not from fo-dicom; called members only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Dicom.Log
{
    /// <summary>Handed to each service; the stand-in logs nothing through it.</summary>
    public class Logger
    {
    }
}

namespace Dicom
{
    public sealed class DicomTag
    {
        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010, "PN");
        public static readonly DicomTag PatientID = new DicomTag(0x0010, 0x0020, "LO");
        public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030, "DA");
        public static readonly DicomTag PatientSex = new DicomTag(0x0010, 0x0040, "CS");
        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D, "UI");
        public static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020, "DA");
        public static readonly DicomTag StudyTime = new DicomTag(0x0008, 0x0030, "TM");
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018, "UI");
        public static readonly DicomTag AccessionNumber = new DicomTag(0x0008, 0x0050, "SH");
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060, "CS");
        public static readonly DicomTag ReferringPhysicianName = new DicomTag(0x0008, 0x0090, "PN");
        public static readonly DicomTag RequestingPhysician = new DicomTag(0x0032, 0x1032, "PN");
        public static readonly DicomTag AdmissionID = new DicomTag(0x0038, 0x0010, "LO");
        public static readonly DicomTag ScheduledStationAETitle = new DicomTag(0x0040, 0x0001, "AE");
        public static readonly DicomTag ScheduledProcedureStepStartDate = new DicomTag(0x0040, 0x0002, "DA");
        public static readonly DicomTag ScheduledProcedureStepStartTime = new DicomTag(0x0040, 0x0003, "TM");
        public static readonly DicomTag ScheduledStationName = new DicomTag(0x0040, 0x0010, "SH");
        public static readonly DicomTag ScheduledProcedureStepSequence = new DicomTag(0x0040, 0x0100, "SQ");
        public static readonly DicomTag RequestedProcedureID = new DicomTag(0x0040, 0x1001, "SH");
        public static readonly DicomTag ScheduledProcedureStepStartDateTime = new DicomTag(0x0040, 0x4005, "DT");
        internal static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010, "UI");

        public DicomTag(ushort group, ushort element, string vr)
        {
            Group = group;
            Element = element;
            VR = vr;
        }

        public ushort Group { get; }
        public ushort Element { get; }

        /// <summary>The VR that PS3.6 gives the tag.</summary>
        internal string VR { get; }

        internal uint Key => (uint)Group << 16 | Element;

        private static Dictionary<uint, string> dictionary;

        /// <summary>
        /// The VR of a tag named here, for data sets in implicit VR; UN for any other.
        /// </summary>
        internal static string VROf(uint key)
        {
            // Only the tags declared as fields of this class are known, so any other tag read in
            // implicit VR comes back as UN; fo-dicom looks it up in its full data dictionary.
            dictionary ??= typeof(DicomTag).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(DicomTag)).Select(f => (DicomTag)f.GetValue(null)).ToDictionary(t => t.Key, t => t.VR);
            return dictionary.TryGetValue(key, out var vr) ? vr : "UN";
        }
    }

    public abstract class DicomItem
    {
        protected DicomItem(DicomTag tag, string vr)
        {
            Tag = tag;
            VR = vr;
        }

        public DicomTag Tag { get; }
        internal string VR { get; }
    }

    public class DicomElement : DicomItem
    {
        internal DicomElement(DicomTag tag, string vr, byte[] data) : base(tag, vr)
        {
            Data = data;
        }

        protected DicomElement(DicomTag tag, string vr, Encoding encoding, string value) : this(tag, vr, encoding.GetBytes(value ?? ""))
        {
        }

        /// <summary>The value as it stands in the data set, binary values little endian.</summary>
        internal byte[] Data { get; }

        /// <summary>
        /// string (without its padding), DateTime (DA, TM), DicomDateRange (DA, TM) or ushort;
        /// anything else throws.
        /// </summary>
        public T Get<T>()
        {
            // Text is decoded as UTF-8 whatever Specific Character Set the data set names;
            // fo-dicom decodes it by that attribute.
            var text = Encoding.UTF8.GetString(Data).TrimEnd(' ', '\0').TrimStart(' ');
            object value;
            // fo-dicom also converts values to other integer and floating types, enums and arrays,
            // where this throws InvalidCastException.
            if (typeof(T) == typeof(string))
                value = text;
            else if (typeof(T) == typeof(DateTime))
                value = Parse(text);
            else if (typeof(T) == typeof(DicomDateRange))
                value = ParseRange(text);
            else if (typeof(T) == typeof(ushort))
                value = BitConverter.ToUInt16(Data, 0);
            else
                throw new InvalidCastException("The " + VR + " element does not give a " + typeof(T).Name);
            return (T)value;
        }

        private DateTime Parse(string text)
        {
            if (VR == "TM")
                return DateTime.ParseExact(text.Replace(":", ""), new[] { "HH", "HHmm", "HHmmss", "HHmmss.FFFFFF" },
                    CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault);
            if (VR == "DA")
                return DateTime.ParseExact(text.Replace(".", ""), "yyyyMMdd", CultureInfo.InvariantCulture);
            throw new InvalidCastException("The " + VR + " element does not give a DateTime");
        }

        /// <summary>
        /// "a-b", "a-", "-b", a single value, or empty for the widest range; its ends leave room for
        /// the hours and minutes of a time to be added to a date.
        /// </summary>
        private DicomDateRange ParseRange(string text)
        {
            var parts = text.Split('-');
            var highest = VR == "TM" ? DateTime.MinValue.AddDays(1).AddTicks(-1) : DateTime.MaxValue.Date;
            return new DicomDateRange
            {
                Minimum = parts[0] == "" ? DateTime.MinValue : Parse(parts[0]),
                Maximum = parts[parts.Length - 1] == "" ? highest : Parse(parts[parts.Length - 1])
            };
        }

        /// <summary>The element for a value read from a data set.</summary>
        internal static DicomElement Create(DicomTag tag, string vr, byte[] data)
        {
            switch (vr)
            {
                case "DA": return new DicomDate(tag, data);
                case "TM": return new DicomTime(tag, data);
                case "PN": return new DicomPersonName(tag, data);
                default: return new DicomElement(tag, vr, data);
            }
        }
    }

    public class DicomDate : DicomElement
    {
        public DicomDate(DicomTag tag, DateTime value) : base(tag, "DA", Encoding.ASCII, value.ToString("yyyyMMdd", CultureInfo.InvariantCulture))
        {
        }

        internal DicomDate(DicomTag tag, byte[] data) : base(tag, "DA", data)
        {
        }
    }

    public class DicomTime : DicomElement
    {
        public DicomTime(DicomTag tag, DateTime value) : base(tag, "TM", Encoding.ASCII, value.ToString("HHmmss", CultureInfo.InvariantCulture))
        {
        }

        internal DicomTime(DicomTag tag, byte[] data) : base(tag, "TM", data)
        {
        }
    }

    public class DicomDateTime : DicomElement
    {
        public DicomDateTime(DicomTag tag, DateTime value) : base(tag, "DT", Encoding.ASCII, value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture))
        {
        }
    }

    public class DicomLongString : DicomElement
    {
        public DicomLongString(DicomTag tag, string value) : base(tag, "LO", Encoding.UTF8, value)
        {
        }
    }

    public class DicomCodeString : DicomElement
    {
        public DicomCodeString(DicomTag tag, string value) : base(tag, "CS", Encoding.ASCII, value)
        {
        }
    }

    public class DicomPersonName : DicomElement
    {
        public DicomPersonName(DicomTag tag, Encoding encoding, string value) : base(tag, "PN", encoding, value)
        {
        }

        internal DicomPersonName(DicomTag tag, byte[] data) : base(tag, "PN", data)
        {
        }

        /// <summary>The family name: the first of the name's components.</summary>
        public string Last => Get<string>().Split('^')[0];
    }

    public class DicomSequence : DicomItem
    {
        public DicomSequence(DicomTag tag, params DicomDataset[] items) : base(tag, "SQ")
        {
            Items = items.ToList();
        }

        public List<DicomDataset> Items { get; }
    }

    public class DicomDateRange
    {
        public DateTime Minimum { get; set; }
        public DateTime Maximum { get; set; }
    }

    public class DicomDataset
    {
        /// <summary>The items by tag, ascending.</summary>
        internal readonly SortedDictionary<uint, DicomItem> Items = new SortedDictionary<uint, DicomItem>();

        /// <summary>Adds the item, or replaces the one of the same tag.</summary>
        public DicomDataset Add(DicomItem item)
        {
            // fo-dicom 3's Add throws when the data set already holds the tag and leaves replacing
            // to AddOrUpdate; here Add silently replaces.
            Items[item.Tag.Key] = item;
            return this;
        }

        public DicomDataset Add(DicomTag tag, params DicomDataset[] items) => Add(new DicomSequence(tag, items));

        /// <summary>
        /// The item itself where it is a T, else its value as a T; a missing tag throws.
        /// </summary>
        public T Get<T>(DicomTag tag)
        {
            var item = Items[tag.Key];
            return item is T found ? found : ((DicomElement)item).Get<T>();
        }
    }

    public enum DicomStorageCategory
    {
        /// <summary>
        /// Only None and Image exist here; fo-dicom's enum also has categories such as
        /// PresentationState, StructuredReport and Waveform, to which it maps the matching storage
        /// classes.
        /// </summary>
        None,
        Image
    }

    public sealed record DicomUID(string UID)
    {
        public static readonly DicomUID Verification = new DicomUID("1.2.840.10008.1.1");
        public static readonly DicomUID ModalityWorklistInformationModelFIND = new DicomUID("1.2.840.10008.5.1.4.31");

        /// <summary>The storage SOP classes of PS3.4 all lie under 1.2.840.10008.5.1.4.1.1; the stand-in counts each as Image.</summary>
        public DicomStorageCategory StorageCategory => UID.StartsWith("1.2.840.10008.5.1.4.1.1.") ? DicomStorageCategory.Image : DicomStorageCategory.None;
    }

    /// <summary>A status of PS3.7 Annex C, by its code.</summary>
    public sealed record DicomStatus(ushort Code)
    {
        public static readonly DicomStatus Success = new DicomStatus(0x0000);
        public static readonly DicomStatus Pending = new DicomStatus(0xFF00);
        public static readonly DicomStatus SOPClassNotSupported = new DicomStatus(0x0122);
    }

    public sealed record DicomTransferSyntax(string UID)
    {
        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2");
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1");
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = new DicomTransferSyntax("1.2.840.10008.1.2.2");
        public static readonly DicomTransferSyntax JPEGProcess1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.50");
        public static readonly DicomTransferSyntax JPEGProcess2_4 = new DicomTransferSyntax("1.2.840.10008.1.2.4.51");
        public static readonly DicomTransferSyntax JPEGProcess14 = new DicomTransferSyntax("1.2.840.10008.1.2.4.57");
        public static readonly DicomTransferSyntax JPEGProcess14SV1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.70");
        public static readonly DicomTransferSyntax JPEGLSLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.80");
        public static readonly DicomTransferSyntax JPEGLSNearLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.81");
        public static readonly DicomTransferSyntax JPEG2000Lossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.90");
        public static readonly DicomTransferSyntax JPEG2000Lossy = new DicomTransferSyntax("1.2.840.10008.1.2.4.91");
        public static readonly DicomTransferSyntax RLELossless = new DicomTransferSyntax("1.2.840.10008.1.2.5");

        /// <summary>Every syntax but the implicit VR one is explicit; the compressed ones are little endian.</summary>
        internal bool IsExplicitVR => this != ImplicitVRLittleEndian;
        internal bool IsBigEndian => this == ExplicitVRBigEndian;
    }
}
