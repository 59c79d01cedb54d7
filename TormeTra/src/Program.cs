using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dicom;
using Logs;

namespace TormeTra
{
    internal class Program
    {
        public static bool isDebug = Settings1.Default.Debug;

        /// <summary>
        /// O processo (Load) trata das imagens que estão dentro do diretório "Temp"
        /// e move para o diretório "images";
        /// a imagem é registrada em um banco Access
        /// </summary>
        private static void Main(string[] args)
        {
            //Verifica se existe algum processo com o mesmo nome em execução
            String processName = Process.GetCurrentProcess().ProcessName;
            // The process list includes this process, so more than one entry means another copy is
            // already running and this one exits.
            Process[] processes = Process.GetProcessesByName(processName);

            if (processes.Length > 1)
            {
                return;
            }

            //Diretório temporário (onde as imagens chegam do store)
            string directory = Path.Combine(Directory.GetCurrentDirectory(), "Temp");
            //Diretório que as imagens são armazenadas
            
            string storage_images = Path.Combine(Directory.GetCurrentDirectory(), "images");
            

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (!Directory.Exists(storage_images))
            {
                Directory.CreateDirectory(storage_images);
            }

            //Verifica se existe alguma imagem na pasta Temp, trata a imagem
            //e armazena no diretório images e registra no banco
            while (true)
            {
                foreach (String path in Directory.GetFiles(directory))
                {
                    // The comparison is case-sensitive, so files ending in ".DCM" are never picked
                    // up and stay in Temp.
                    if (Path.GetExtension(path) == ".dcm")
                    {
                        try
                        {
                            DicomFile file = DicomFile.Open(path);
                            DBconnetion.InsertImageToDB(file);

                            // A file of the same name already in storage means this image arrived
                            // before; the incoming copy is deleted, not overwritten.
                            if (File.Exists(Path.Combine(storage_images, Path.GetFileName(path))))
                            {
                                File.Delete(path);
                            }
                            else
                            {
                                File.Move(path, Path.Combine(storage_images, Path.GetFileName(path)));
                            }
                        }
                        catch (Exception e)
                        {
                            // A file that fails to open, register or move stays in Temp and is retried
                            // every pass, logging the error each time.
                            ErrorLog.WriteLine(e, " Main");

                        }
                    }
                }
                // One-second pause between directory scans; the loop never ends, so the process
                // runs until it is stopped.
                Thread.Sleep(1000);
            }

        }
    }
}
