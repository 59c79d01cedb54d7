using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using Calratro.Model.Domain;
using Logs;

namespace Calratro
{
    /// <summary>
    /// Reads the database that the config's connection string "Connection" names.
    /// </summary>
    public class DataServiceOleDB
    {
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["Connection"].ToString();

        /// <summary>
        /// The command's rows as the table "LoadData"; after an error, which is logged, the data set
        /// holds no such table.
        /// </summary>
        public DataSet LoadData(OleDbCommand command)
        {
            var ds = new DataSet();
            var con = new OleDbConnection(connectionString);
            try
            {
                command.Connection = con;
                con.Open();
                new OleDbDataAdapter(command).Fill(ds, "LoadData");
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex, "LoadData");
            }
            finally
            {
                con.Close();
            }
            return ds;
        }

        /// <summary>
        /// The appointments whose ExamDate lies between start and end.
        /// </summary>
        public List<Tbltermine> GetWorklist(DateTime start, DateTime end)
        {
            var command = new OleDbCommand();
            command.CommandText = "Select * from tbltermine where ExamDate between @Start and @End";
            command.Parameters.AddWithValue("@Start", start);
            command.Parameters.AddWithValue("@End", end);
            return LoadData(command).Tables["LoadData"].DataTableToList<Tbltermine>();
        }
    }
}
