// Stands in for the office conversion server that 002's ConversionHelper calls through the `offservice`
// contract: a WCF service (BasicHttpBinding on http://127.0.0.1:<port>/) that keeps each document in a
// folder of its own and converts it to PDF with LibreOffice's headless mode.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace OfficeConversionServer
{
    static class Program
    {
        /// <summary>Usage: OfficeConversionServer.exe [port]; settings in OfficeConversionServer.exe.config.</summary>
        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["Port"];
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
            binding.ReaderQuotas.MaxArrayLength = binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            var host = new ServiceHost(new OffService(), new Uri("http://127.0.0.1:" + port + "/"));
            host.AddServiceEndpoint(typeof(offservice), binding, "");
            host.Open();
            Console.WriteLine("offservice on http://127.0.0.1:" + port + "/, documents in " + OffService.Root);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class OffService : offservice
    {
        public static readonly string Root = Path.GetFullPath(string.IsNullOrEmpty(ConfigurationManager.AppSettings["WorkDir"])
            ? Path.Combine(Path.GetTempPath(), "offservice") : ConfigurationManager.AppSettings["WorkDir"]);
        static readonly string[] Extensions = (ConfigurationManager.AppSettings["Extensions"] ?? "").Split(' ');
        // LibreOffice runs one conversion at a time: its instances share one profile.
        static readonly object ConvertLock = new object();

        static string Dir(string id) { return Path.Combine(Root, id); }

        static string NewId()
        {
            string id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Dir(id));
            return id;
        }

        public sendPartResponse sendPart(sendPartRequest request)
        {
            string id = string.IsNullOrEmpty(request.arg1) ? NewId() : request.arg1;
            using (var f = new FileStream(Path.Combine(Dir(id), "upload"), FileMode.Append))
                f.Write(request.arg0, 0, request.arg0.Length);
            return new sendPartResponse { @return = id };
        }

        public finishSendingResponse finishSending(finishSendingRequest request)
        {
            File.Move(Path.Combine(Dir(request.arg0), "upload"), Path.Combine(Dir(request.arg0), Path.GetFileName(request.arg1)));
            return new finishSendingResponse { @return = request.arg0 };
        }

        public sendResponse send(sendRequest request)
        {
            string id = NewId();
            File.WriteAllBytes(Path.Combine(Dir(id), Path.GetFileName(request.arg1)), request.arg0);
            return new sendResponse { @return = id };
        }

        public canConvertResponse canConvert(canConvertRequest request)
        {
            string ext = Path.GetExtension(request.arg0 ?? "").TrimStart('.').ToLowerInvariant();
            return new canConvertResponse { @return = ext.Length > 0 && Extensions.Contains(ext) };
        }

        public getResponse get(getRequest request)
        {
            return new getResponse { @return = File.ReadAllBytes(Pdf(request.arg0)) };
        }

        public getPartResponse getPart(getPartRequest request)
        {
            using (var f = File.OpenRead(Pdf(request.arg0)))
            {
                f.Position = Math.Min(request.arg1, f.Length);
                var part = new byte[Math.Min(request.arg2, f.Length - f.Position)];
                f.Read(part, 0, part.Length);
                return new getPartResponse { @return = part };
            }
        }

        public deleteResponse delete(deleteRequest request)
        {
            try
            {
                Directory.Delete(Dir(request.arg0), true);
            }
            catch (System.IO.IOException e)
            {
                throw new FaultException<IOException>(new IOException { messageField = e.Message }, e.Message);
            }
            return new deleteResponse { @return = true };
        }

        /// <summary>The PDF of document id, made by LibreOffice on first asking.</summary>
        static string Pdf(string id)
        {
            string dir = Dir(id);
            string src = Directory.Exists(dir) ? Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileName(f) != "upload") : null;
            if (src == null)
                throw Failure("No document " + id + " has been sent");
            string outDir = Path.Combine(dir, "pdf"), pdf = Path.Combine(outDir, Path.GetFileNameWithoutExtension(src) + ".pdf");
            lock (ConvertLock)
            {
                if (!File.Exists(pdf))
                {
                    var psi = new ProcessStartInfo(ConfigurationManager.AppSettings["Soffice"] ?? "soffice",
                        "\"-env:UserInstallation=" + new Uri(Path.Combine(Root, "profile")).AbsoluteUri + "\" --headless --convert-to pdf --outdir \""
                        + outDir + "\" \"" + src + "\"") { UseShellExecute = false };
                    using (var p = Process.Start(psi))
                        p.WaitForExit();
                }
            }
            if (!File.Exists(pdf))
                throw Failure("LibreOffice made no PDF of " + Path.GetFileName(src));
            return pdf;
        }

        static FaultException<ConversionException> Failure(string message)
        {
            return new FaultException<ConversionException>(new ConversionException { messageField = message }, message);
        }
    }
}
