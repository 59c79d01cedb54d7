/*
 * Loads tables for the study and appointment lists through DataServiceOleDB. The study list takes
 * studies dated within a range and adds an Available column that is true when at least one of the
 * study's images exists as a .dcm file in the images folder under the current working directory.
 * The appointment list is the whole appointment table. Both log any error and return null.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using Logs;

namespace Calratro
{
    internal static class FillLists
    {
        public static DataTable FillStudyList(DateTime start, DateTime end)
        {
            try
            {
                var command = new OleDbCommand();
                command.CommandText = "Select * from view_studies where Date between @Start and @End";
                // OLE DB binds parameters by position, not by name, so these must be added in the
                // order the placeholders appear; BETWEEN includes both ends.
                command.Parameters.AddWithValue("@Start", start);
                command.Parameters.AddWithValue("@End", end);
                var ds = new DataServiceOleDB();
                // Relies on LoadData naming its result table "LoadData".
                var dt = ds.LoadData(command).Tables["LoadData"];
                if (dt == null) return null;
                dt.Columns.Add(new DataColumn("Available", typeof (bool)));
                // Runs one image query per study row, so the cost grows with the number of
                // studies.
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    var dr = dt.Rows[i];
                    var images = new OleDbCommand();
                    images.CommandText = "Select imageUID from view_images where FkeyStudyID=@StudyID";
                    images.Parameters.AddWithValue("@StudyID", dr["StudyID"].ToString());
                    var IDS = ds.LoadData(images).Tables["LoadData"];
                    // Starts as false so a study with no image rows, or none found on disk, stays
                    // unavailable.
                    dt.Rows[i]["Available"] = false;
                    for (var j = 0; j < IDS.Rows.Count; j++)
                    {
                        var dr2 = IDS.Rows[j];
                        if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "images", dr2["ImageUID"] + ".dcm")))
                        {
                            dt.Rows[i]["Available"] = true;
                            // One existing image file is enough to mark the study available.
                            break;
                        }
                    }
                }
                return dt;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex, "FillStudyList");
                return null;
            }
        }


        public static DataTable FillAppointmentList()
        {
            try
            {
                var command = new OleDbCommand();
                // Reads every appointment with no filter; date selection is left to the caller.
                command.CommandText = "Select * from tbltermine";
                var ds = new DataServiceOleDB();
                var dt = ds.LoadData(command).Tables["LoadData"];
                if (dt == null) return null;
                return dt;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex, "FillAppointmentList");
                return null;
            }
        }
    }
}
