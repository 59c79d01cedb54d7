/*
 * Checks Calratro against a removable drive made as an 8 MB tmpfs at /mnt/CALRATRO. xUnit builds a
 * new instance for each test, so the constructor mounts a fresh drive with four files before every
 * test and Dispose unmounts it after. One test keeps Calratro running and reads its printed status
 * as the drive changes; the others run single commands to the end through Run.Tool.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The drive is a tmpfs mounted where the config's DriveLabel points.</summary>
    public class CalratroDriveTests : IDisposable
    {
        private const string Drive = "/mnt/CALRATRO";

        public CalratroDriveTests()
        {
            Run.Tool("sh", "-c \"mkdir -p " + Drive + " && mount -t tmpfs -o size=8m tmpfs " + Drive + "\"", "/");
            // Two of the four names end in .gdt in different case, so the counts and the delete
            // below also check that the extension match ignores case.
            foreach (var name in new[] { "a.dcm", "b.gdt", "c.aaa", "d.GDT" })
                File.WriteAllText(Path.Combine(Drive, name), name);
        }

        public void Dispose() => Run.Tool("umount", Drive, "/");

        [Fact]
        public void WatchShowsTheDriveAndReloadsTheAppointments()
        {
            var dir = Run.NewWorkingFolder();
            Directory.CreateDirectory(Path.Combine(Run.Folder, "images"));
            Run.Sql(dir, "insert into tbltermine values ('P100', 'Doe', 'Jane', '1970-02-03 00:00:00', 'F', '2026-01-05 10:30:00')");
            var output = new StringBuilder();
            using var calratro = Run.Start("Calratro", "", dir, output);
            try
            {
                const string appointment = "P100 Doe Jane 1970-02-03 00:00:00 F 2026-01-05 10:30:00";
                // The expected status counts a.dcm as an image, c.aaa as an AAA file and both
                // b.gdt and d.GDT as appointments; 0.01 GB is the figure the test expects for the
                // 8 MB drive.
                Run.WaitFor(() => Run.Printed(output).Contains("Images: 1 AAA files: 1  Appointments: 2  Free Space: 0.01 GB"), "the status: " + Run.Printed(output));
                Assert.Contains(appointment, Run.Printed(output));
                File.WriteAllText(Path.Combine(Drive, "e.gdt"), "e");
                Run.WaitFor(() => Run.Printed(output).Contains("Appointments: 3"), "the changed status: " + Run.Printed(output));
                // A second copy of the appointment line shows the list was printed again after the
                // drive changed, not only the count.
                Run.WaitFor(() => Regex.Matches(Run.Printed(output), appointment).Count == 2, "the reloaded appointments: " + Run.Printed(output));
            }
            finally
            {
                // Disposing the Process does not end it, so Kill stops the program before Dispose
                // unmounts the drive.
                calratro.Kill();
            }
        }

        [Fact]
        public void DeleteRemovesOneTypeFromTheDrive()
        {
            Run.Tool(Path.Combine(Run.Folder, "Calratro"), "delete .gdt", Run.NewWorkingFolder());
            Assert.Equal(new[] { "a.dcm", "c.aaa" }, Directory.GetFiles(Drive).Select(Path.GetFileName).Order());
        }

        [Fact]
        public void EncryptThenDecryptGivesTheFileBack()
        {
            var dir = Run.NewWorkingFolder();
            var plain = Path.Combine(dir, "plain.gdt");
            File.WriteAllText(plain, "8000 appointment");
            var calratro = Path.Combine(Run.Folder, "Calratro");
            Run.Tool(calratro, "encrypt " + plain + " " + plain + ".enc", Run.Folder);
            Run.Tool(calratro, "decrypt " + plain + ".enc " + plain + ".dec", Run.Folder);
            // The first check shows encrypt changed the bytes; the second shows the round trip
            // restores them exactly.
            Assert.NotEqual(File.ReadAllBytes(plain), File.ReadAllBytes(plain + ".enc"));
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(plain + ".dec"));
        }
    }
}
