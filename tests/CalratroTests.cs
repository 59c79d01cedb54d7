/*
 * Runs Calratro as a DICOM worklist server and queries it with the DCMTK tools echoscu and findscu
 * under the called AE title CALRATRO. Five appointments are stored, three dated today and two on
 * an old date, so the checks can tell apart name, ID, date and time-range matching and the default
 * of today when no date is asked for.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class CalratroTests
    {
        /// <summary>
        /// The leading space lets it be appended straight after the options; 11112 is the port the
        /// server is expected on.
        /// </summary>
        private const string Peer = " localhost 11112";

        /// <summary>The values of each response that findscu prints, in order.</summary>
        private static string Find(string dir, string options) =>
            string.Join(" ", Regex.Matches(Run.Tool("findscu", "-W -aec CALRATRO " + options + Peer, dir), @"\) \w\w \[([^\]]*)\]").Select(m => m.Groups[1].Value.Trim()));

        [Fact]
        public void WorklistAnswersFindAndEcho()
        {
            var dir = Run.NewWorkingFolder();
            // The table takes dates in SQL form, while the answers give them in DICOM's compact
            // form.
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            var day = DateTime.Today.ToString("yyyyMMdd");
            Run.Sql(dir, "insert into tbltermine values ('P100', 'Doe', 'Jane', '1970-02-03 00:00:00', 'F', '" + today + " 10:30:00'), " +
                "('P200', 'Dorn', 'Max', '1980-01-01 00:00:00', 'M', '" + today + " 14:00:00'), ('P210', 'Roe', 'Al', '1980-01-01 00:00:00', 'M', '" + today + " 08:00:00'), " +
                "('P300', 'Roe', 'Ann', '1990-01-01 00:00:00', 'F', '2020-01-01 09:00:00'), ('P301', 'Roe', 'Bo', '1990-01-01 00:00:00', 'M', '2020-01-01 11:00:00')");
            using var calratro = Run.Start("Calratro", "", dir);
            try
            {
                // The first echo is retried because the server needs time to start listening; a
                // wrong AE title must be refused.
                Run.WaitFor(() => Run.Tool("echoscu", "-v -aec CALRATRO" + Peer, dir).Contains("Received Echo Response (Success)"), "the echo");
                Assert.Contains("Association Rejected", Run.Tool("echoscu", "-aec WRONG" + Peer, dir));

                const string sps = " -k ScheduledProcedureStepSequence[0].ScheduledProcedureStepStartDate=";
                const string time = " -k ScheduledProcedureStepSequence[0].ScheduledProcedureStepStartTime=";
                // PatientName=Do matches P100 and P200 but not P210, and each answer ends with the
                // date and time joined into one value.
                Assert.Equal("Doe^Jane P100 19700203 F " + day + " 103000 " + day + "103000 Dorn^Max P200 19800101 M " + day + " 140000 " + day + "140000",
                    Find(dir, "-k PatientName=Do -k PatientID" + sps + day + time));
                // PatientID=P3 matches P300 and P301, and the 0800-1000 range keeps only the 09:00
                // one; -xi makes findscu propose implicit VR little endian only.
                Assert.Equal("Roe^Ann P300 19900101 F 20200101 090000 20200101090000",
                    Find(dir, "-xi -k PatientName -k PatientID=P3" + sps + "20200101" + time + "0800-1000"));
                // A date without a time key covers that whole day.
                Assert.Equal("Doe^Jane P100 19700203 F " + day + " 103000 " + day + "103000", Find(dir, "-k PatientID=P1" + sps + day));

                // Without a scheduled step the window is today.
                var all = Find(dir, "-k PatientID");
                // The old-dated P300 and P301 must be left out.
                Assert.True(all.Contains("P100") && all.Contains("P200") && all.Contains("P210") && !all.Contains("P30"), all);
            }
            finally
            {
                calratro.Kill();
            }
        }
    }
}
