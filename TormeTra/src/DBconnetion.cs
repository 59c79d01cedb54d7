/*
 * Registers a received DICOM image in an Access database through OleDb, in three steps that each
 * check before inserting. The patient goes into tblPatients keyed by PatientID, the study into
 * tblStudies keyed by StudyInstanceUID, and the image into tblImages keyed by SOPInstanceUID and
 * the study's StudyID, which also raises the study's NImages counter. All commands share one
 * static connection that OpenConnection and CloseConnection open and close around each step, while
 * EntryExists runs the Count(*) checks. The StudyID read back in the study step links the image
 * row to its study, so the steps must run in this order. Patient and image failures are only
 * logged, but a study failure is rethrown.
 */
using Dicom;
using Logs;
using System;
using System.Configuration;
using System.Data.OleDb;

namespace TormeTra
{
    public static class DBconnetion
    {
        /// <summary>
        /// Conexão com o banco Microsoft Access
        /// </summary>
        private static OleDbConnection con = new OleDbConnection(ConfigurationManager.ConnectionStrings["Connection"].ToString());

        /// <summary>
        /// Function to insert image or search or register in the MDB File.
        /// </summary>
        /// <param name="req"> Image file </param>
        public static void InsertImageToDB(DicomFile req)
        {
            // StudyID stays empty only when the study step throws, and that step rethrows, so the
            // image step below always runs with a StudyID read from tblStudies.
            String StudyID = "";

            //Registrar paciente caso ele não esteja registrado na banco de dados
            OleDbCommand command = new OleDbCommand("Select Count(*) from tblPatients where PATID=@PATID", con);         
            String PATID = req.Dataset.Get<string>(DicomTag.PatientID);
            DebugLog.WriteLine("Select Count(*) from tblPatients where PATID=" + PATID, "InsertImageToDB");

            // OleDb binds parameters by position, not by name, so the order of AddWithValue calls
            // must match the order of the @ placeholders in the SQL text.
            command.Parameters.AddWithValue("@PATID", PATID);
            // Any error inside EntryExists makes it return false, so a failed check leads to an
            // insert attempt rather than a skip.
            if (!EntryExists(command))
            {
                // DICOM person names separate components with '^', family name first:
                // "FAMILY^GIVEN" gives LastName "FAMILY" and FirstName "GIVEN".
                string[] names = req.Dataset.Get<string>(DicomTag.PatientName).Split('^');
                if (names.Length < 2)
                {
                    // A name with no '^', such as "FAMILY", splits into one element; padding with
                    // "" keeps names[1] valid for FirstName.
                    names = new string[] { names[0], "" };
                }
                OleDbCommand comand = new OleDbCommand();
                comand.Connection = con;
                comand.CommandText = "insert into tblPatients (PATID, LastName, FirstName, DOB, Sex) Values (@PATID, @LastName, @FirstName, @DOB, @Sex)";
                DebugLog.WriteLine("insert into tblPatients (PATID, LastName, FirstName, DOB, Sex) Values ("
                    + PATID + "," + names[0] + "," + names[1] + ","
                    + DateOrNull(req.Dataset, DicomTag.PatientBirthDate) + ","
                    + req.Dataset.Get<string>(DicomTag.PatientSex) + ")", "InsertImageToDB");
                comand.Parameters.AddWithValue("@PATID", PATID);
                comand.Parameters.AddWithValue("@LastName", names[0]);
                comand.Parameters.AddWithValue("@FirstName", names[1]);
                comand.Parameters.AddWithValue("@DOB", DateOrNull(req.Dataset, DicomTag.PatientBirthDate));
                comand.Parameters.AddWithValue("@Sex", req.Dataset.Get<string>(DicomTag.PatientSex));
                try
                {
                    OpenConnection(con);
                    comand.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    // A failed patient insert is only logged, and registration goes on with the
                    // study and image.
                    ErrorLog.WriteLine(e, "InsertImageToDB - Register Patient");
                }
                finally
                {
                    CloseConnection(con);
                }
            }

            //Registrar estudo
            String StudyUID = req.Dataset.Get<string>(DicomTag.StudyInstanceUID);
            command = new OleDbCommand();
            // The lookup matches only a row whose Date equals DateTime.Today, a date with no time
            // part, so the same StudyUID seen on another day falls into the insert branch.
            command.CommandText = "Select StudyID from tblStudies where StudyUID=@StudyUID and Date=@Date";
            command.Connection = con;
            command.Parameters.AddWithValue("@StudyUID", StudyUID);
            command.Parameters.AddWithValue("@Date", DateTime.Today);
            DebugLog.WriteLine("Select StudyID from tblStudies where StudyUID=" + StudyUID, "InsertImageToDB");
            try
            {
                OpenConnection(con);
                OleDbDataReader reader = command.ExecuteReader();
                reader.Read();
                // HasRows tells whether the select returned any row; when it did, the Read above
                // has moved onto it and reader[0] is its StudyID.
                if (reader.HasRows)
                {
                    StudyID = reader[0].ToString();
                }
                else
                {
                    // The reader is released before the insert because the connection cannot run
                    // another command while a reader on it is still open.
                    reader.Dispose();
                    reader.Close();
                    // StudyTime is stored as a short time string built from the TM element, or as
                    // NULL when that element is empty.
                    object StudyTime = DateOrNull(req.Dataset, DicomTag.StudyTime) is DateTime time ? time.ToShortTimeString() : DBNull.Value;
                    OleDbCommand comand = new OleDbCommand();
                    comand.CommandText = "insert into tblStudies (FKeyPATID, StudyDate, StudyTime, StudyUID) Values (@PATID, @StudyDate, @StudyTime, @StudyUID)";
                    comand.Connection = con;
                    comand.Parameters.AddWithValue("@PATID", PATID);
                    comand.Parameters.AddWithValue("@StudyDate", DateOrNull(req.Dataset, DicomTag.StudyDate));
                    comand.Parameters.AddWithValue("@StudyTime", StudyTime);
                    comand.Parameters.AddWithValue("@StudyUID", StudyUID);
                    DebugLog.WriteLine("insert into tblStudies (FKeyPATID, StudyDate, StudyTime, StudyUID) Values ("
                        + PATID + "," + DateOrNull(req.Dataset, DicomTag.StudyDate) + ","
                        + StudyTime + ","
                        + StudyUID, "InsertImageToDB");
                    comand.ExecuteNonQuery();

                    // Re-runs the same select to read back the new StudyID; if that also finds no
                    // row, reader[0] throws and the image is not registered.
                    reader = command.ExecuteReader();
                    reader.Read();
                    StudyID = reader[0].ToString();
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteLine(e, "InsertImageToDB - Register Study");
                // Unlike the patient and image steps, the error is rethrown so the caller learns
                // that registration stopped; the finally block still closes the connection first.
                throw;
            }
            finally
            {
                CloseConnection(con);
            }

            //Registrar imagem
            String ImageUid = req.Dataset.Get<string>(DicomTag.SOPInstanceUID);
            command = new OleDbCommand();
            command.CommandText = "Select Count(*) from tblImages where ImageUID=@ImageUID and FKeyStudyID=@StudyID";
            command.Connection = con;
            command.Parameters.AddWithValue("@ImageUID", ImageUid);
            command.Parameters.AddWithValue("@StudyID", StudyID);
            DebugLog.WriteLine("Select Count(*) from tblImages where ImageUID=" + ImageUid, "InsertImageToDB");
            // An image already linked to this study ends the method without touching NImages, so a
            // repeated file is not counted twice.
            if (EntryExists(command))
            {
                return;
            }

            OleDbCommand comando = new OleDbCommand();            
            comando.CommandText = "insert into tblImages (ImageUID, FKeyStudyID) Values (@ImageUID, @StudyID)";
            comando.Connection = con;
            comando.Parameters.AddWithValue("@ImageUID", ImageUid);
            comando.Parameters.AddWithValue("@StudyUID", StudyID);
            DebugLog.WriteLine("insert into tblImages (ImageUID, FKeyStudyUID) Values (" + ImageUid + "," + StudyUID, "InsertImageToDB");
            try
            {
                OpenConnection(con);
                comando.ExecuteNonQuery();

                OleDbCommand cmd2 = new OleDbCommand();
                cmd2.CommandText = "Select NImages from tblStudies where StudyID=@StudyID";
                cmd2.Connection = con;
                cmd2.Parameters.AddWithValue("@StudyID", StudyID);
                DebugLog.WriteLine("Select NImages from tblStudies where StudyUID" + StudyUID, "InsertImageToDB");

                // NImages is read, incremented and written back in separate statements, e.g. 4
                // becomes 5; a NULL NImages makes the Int32 cast throw, which is logged below
                // while the image row inserted above stays.
                int count = (Int32)cmd2.ExecuteScalar();
                count++;

                OleDbCommand cmd3 = new OleDbCommand("UPDATE tblStudies SET NImages=@Count where StudyID=@StudyID", con);
                cmd3.Parameters.AddWithValue("@Count", count);
                cmd3.Parameters.AddWithValue("@StudyID", StudyID);
                DebugLog.WriteLine("UPDATE tblStudies SET NImages=" + count + " where StudyID=" + StudyID, "InsertImageToDB");
                cmd3.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                ErrorLog.WriteLine(e, "InsertImageToDB - Register Image");
            }
            finally
            {
                CloseConnection(con);
            }
        }

        /// <summary>
        /// The date or time of a DA or TM element, or DBNull when it is empty, as in anonymized
        /// images.
        /// </summary>
        private static object DateOrNull(DicomDataset dataset, DicomTag tag)
        {
            if (dataset.Get<string>(tag) == "")
                return DBNull.Value;
            return dataset.Get<DateTime>(tag);
        }

        /// <summary>
        /// Runs a Count(*) command on the shared connection and returns true when the count is
        /// above zero; any exception, including a failed open, is logged and yields false.
        /// </summary>
        public static bool EntryExists(OleDbCommand command)
        {
            bool flag = false;
            try
            {
                OpenConnection(con);
                int tableCount = (int)command.ExecuteScalar();
                if (tableCount > 0)
                {
                    flag = true;
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteLine(e, "EntryExists");
            }
            finally
            {
                CloseConnection(con);
            }
            return flag;
        }

        /// <summary>
        /// Opens the shared connection only when it is not already open, so repeated calls do
        /// nothing; a failed open is only logged, and the next command on the connection then
        /// throws.
        /// </summary>
        public static void OpenConnection(OleDbConnection connection)
        {
            if (con.State == System.Data.ConnectionState.Open)
            {
                return;
            }
            else
            {
                try
                {
                    con.Open();
                }
                catch (Exception e)
                {
                    ErrorLog.WriteLine(e,"OpenConnection");
                }
            }
        }

        /// <summary>
        /// Closes the shared connection unless it is already closed; an error while closing is only
        /// logged.
        /// </summary>
        public static void CloseConnection(OleDbConnection connection)
        {
            if (con.State == System.Data.ConnectionState.Closed)
            {
                return;
            }
            else
            {
                try
                {
                    con.Close();
                }
                catch (Exception e)
                {
                    ErrorLog.WriteLine(e, "CloseConnection");
                }
            }
        }
    }
}
