/*
 * Extension helpers that turn failures into fallback values instead of exceptions: DICOM tag, date
 * and time reads, a lock check for files, exact date parsing, and copying DataTable rows into
 * objects by property name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Dicom;

namespace Calratro
{
    public static class Extensions
    {
        /// <summary>
        /// Any failure, such as a missing tag or a value that cannot be converted to T, yields
        /// default(T), which is null for reference types, so callers must check for null.
        /// </summary>
        public static T GetTagValue<T>(this DicomDataset dataset, DicomTag tag)
        {
            try
            {
                return dataset.Get<T>(tag);
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// DateTime.MinValue marks a value that could not be read.
        /// </summary>
        public static DateTime ResolveDate(this DicomDate date)
        {
            try
            {
                return date.Get<DateTime>();
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        public static DateTime ResolveTime(this DicomTime time)
        {
            try
            {
                return time.Get<DateTime>();
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Opening with FileMode.Open requests read and write access, so any failure, including a
        /// missing file, is reported as in use.
        /// </summary>
        public static bool IsFileInUse(this FileInfo file)
        {
            try
            {
                using (var stream = new FileStream(file.FullName, FileMode.Open))
                {
                    return !stream.CanWrite;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the parsed value, or the receiver unchanged when value does not match format
        /// exactly.
        /// </summary>
        public static DateTime TryParseExactExt(this DateTime date, string value, string format, IFormatProvider provider)
        {
            var parsedDate = DateTime.MinValue;
            if (DateTime.TryParseExact(value, format, provider, DateTimeStyles.AssumeLocal, out parsedDate))
                return parsedDate;
            else
                return date;
        }

        /// <summary>
        /// T needs a public parameterless constructor; each property is filled from the column with
        /// the same name, and a missing column, DBNull or a failed conversion leaves that property
        /// at its default.
        /// </summary>
        public static List<T> DataTableToList<T>(this DataTable table)
        {
            try
            {
                var list = new List<T>();
                foreach (var row in table.AsEnumerable())
                {
                    var obj = Activator.CreateInstance<T>();

                    foreach (var prop in obj.GetType().GetProperties())
                    {
                        try
                        {
                            prop.SetValue(obj, Convert.ChangeType(row[prop.Name], prop.PropertyType), null);
                        }
                        catch
                        {
                        }
                    }
                    list.Add(obj);
                }
                return list;
            }
            catch
            {
                // Any failure outside the per-property conversion returns null rather than a
                // partial list.
                return null;
            }
        }
    }
}
