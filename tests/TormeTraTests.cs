/*
 * Checks TormeTra, left running on a working folder whose Temp folder holds files written by
 * dump2dcm. Each readable image with a study date is expected in tblPatients, tblStudies and
 * tblImages and moved to images. A file without a study date and one that is not DICOM stay in
 * Temp, and the latter is logged. The test then adds a repeated image and starts a second
 * instance.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class TormeTraTests
    {
        /// <summary>
        /// The dcmdump text holds the SOP class and instance UIDs, study date and time, patient
        /// name, ID, birth date and sex, and the study instance UID.
        /// </summary>
        private static string Image(string patient, string name, string study, string image) =>
            "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [" + image + "]\n(0008,0020) DA [20260105]\n" +
            "(0008,0030) TM [083015]\n(0010,0010) PN [" + name + "]\n(0010,0020) LO [" + patient + "]\n" +
            "(0010,0030) DA [19700101]\n(0010,0040) CS [F]\n(0020,000d) UI [" + study + "]\n";

        [Fact]
        public void RegistersEachImageOfTempAndMovesItToImages()
        {
            var dir = Run.NewWorkingFolder();
            var temp = Directory.CreateDirectory(Path.Combine(dir, "Temp")).FullName;
            // +te, +ti and +tb write explicit little endian, implicit little endian and explicit
            // big endian, so all three are read.
            Run.Dicom(Image("P1", "Doe^Jane", "1.9.1", "1.9.1.1"), Path.Combine(temp, "a.dcm"), "+te");
            Run.Dicom(Image("P1", "Doe^Jane", "1.9.1", "1.9.1.2"), Path.Combine(temp, "b.dcm"), "+ti");
            Run.Dicom(Image("P2", "Roe", "1.9.2", "1.9.2.1"), Path.Combine(temp, "c.dcm"), "+tb");
            // Anonymized: empty dates register as nulls. Without a study date the image stays in Temp.
            Run.Dicom(Image("P3", "Anon", "1.9.3", "1.9.3.1").Replace("[20260105]", "[]").Replace("[083015]", "[]").Replace("[19700101]", "[]"),
                Path.Combine(temp, "e.dcm"), "+te");
            Run.Dicom(Image("P2", "Roe", "1.9.4", "1.9.4.1").Replace("(0008,0020) DA [20260105]\n", ""), Path.Combine(temp, "d.dcm"), "+te");
            File.WriteAllText(Path.Combine(temp, "x.dcm"), "not DICOM");
            using var tormetra = Run.Start("TormeTra", "", dir);
            try
            {
                // Six files start in Temp and four are moved, so a count of 2 means processing is
                // done.
                Run.WaitFor(() => Directory.GetFiles(temp).Length == 2, "the images to leave Temp");
                Assert.Equal(new[] { "a.dcm", "b.dcm", "c.dcm", "e.dcm" }, Directory.GetFiles(Path.Combine(dir, "images")).Select(Path.GetFileName).Order());
                // P1's name splits at the caret into last and first name, P2's has no caret and
                // leaves the first name empty, and P3's empty birth date comes back empty.
                Assert.Equal("P1|Doe|Jane|1970-01-01 00:00:00|F\nP2|Roe||1970-01-01 00:00:00|F\nP3|Anon|||F", Run.Sql(dir, "select * from tblPatients order by PATID"));
                Assert.Equal("P1|1.9.1|2026-01-05 00:00:00|2\nP2|1.9.2|2026-01-05 00:00:00|1\nP3|1.9.3||1",
                    Run.Sql(dir, "select FKeyPATID, StudyUID, StudyDate, NImages from tblStudies order by StudyUID"));
                Assert.Equal("1.9.1.1|1.9.1\n1.9.1.2|1.9.1\n1.9.2.1|1.9.2\n1.9.3.1|1.9.3",
                    Run.Sql(dir, "select ImageUID, StudyUID from tblImages left join tblStudies on StudyID = FKeyStudyID order by ImageUID"));
                Assert.Equal(new[] { "d.dcm", "x.dcm" }, Directory.GetFiles(temp).Select(Path.GetFileName).Order());
                Run.WaitFor(() => File.ReadAllText(Path.Combine(dir, "Error.log")).Contains("x.dcm"), "the failed file to be logged");

                // A second copy of a stored image is deleted and counted once.
                File.Copy(Path.Combine(dir, "images", "a.dcm"), Path.Combine(temp, "a.dcm"));
                Run.WaitFor(() => !File.Exists(Path.Combine(temp, "a.dcm")), "the repeated image to leave Temp");
                Assert.Equal(4, Directory.GetFiles(Path.Combine(dir, "images")).Length);
                Assert.Equal("2", Run.Sql(dir, "select NImages from tblStudies where StudyUID = '1.9.1'"));

                // A second running copy exits at once.
                using var second = Run.Start("TormeTra", "", dir);
                // WaitForExit gives false if the process still runs after 5000 ms, which fails the
                // test.
                Assert.True(second.WaitForExit(5000));
            }
            finally
            {
                tormetra.Kill();
            }
        }
    }
}
