/*
 * Sends a file to the offservice conversion service over basic HTTP and saves the PDF it returns.
 * Each public call builds and disposes its own channel factory. ConvertFile uploads the file in
 * parts, closes the upload under the file name, downloads the result into dir and then asks the
 * service to delete it.
 */
namespace SOLDEVO.Briefcase.Service
{
	using System;
	using System.IO;
	using System.ServiceModel;

	using SOLDEVO.Briefcase.Service.OfficeConverter;

	using log4net;

	/// <summary>
	/// Конвертация файлов в PDF через сервис конвертации (контракт offservice)
	/// </summary>
	public static class ConversionHelper
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ConversionHelper));

		/// <summary>
		/// Upload chunk of 524288 bytes; e.g. a 1.2 MB file goes up in three sendPart calls, two
		/// full and one short.
		/// </summary>
		private const int PartBytes = 512 * 1024;

		private static ChannelFactory<offservice> CreateFactory(string serviceAddress)
		{
			// Raised receive limits and ten-minute timeouts let a whole PDF come back in a single
			// get response.
			var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, SendTimeout = TimeSpan.FromMinutes(10), ReceiveTimeout = TimeSpan.FromMinutes(10) };
			binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
			return new ChannelFactory<offservice>(binding, new EndpointAddress(serviceAddress));
		}

		/// <summary>Может ли сервис конвертировать файл (по его имени)</summary>
		public static bool CanConvert(string file, string serviceAddress)
		{
			using (var factory = CreateFactory(serviceAddress))
			{
				return factory.CreateChannel().canConvert(new canConvertRequest { arg0 = Path.GetFileName(file) }).@return;
			}
		}

		/// <summary>Конвертирует файл; возвращает путь к PDF в папке dir или null</summary>
		public static string ConvertFile(string dir, string file, string serviceAddress)
		{
			using (var factory = CreateFactory(serviceAddress))
			{
				offservice client = factory.CreateChannel();
				// The first sendPart goes with an empty id, and each reply's id goes with the next
				// part.
				string id = string.Empty;
				using (var stream = File.OpenRead(file))
				{
					var buffer = new byte[PartBytes];
					int read;
					while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						var part = new byte[read];
						Array.Copy(buffer, part, read);
						id = client.sendPart(new sendPartRequest { arg0 = part, arg1 = id }).@return;
					}
				}
				// The id from finishSending replaces the upload id and is the one used by get and
				// delete.
				id = client.finishSending(new finishSendingRequest { arg0 = id, arg1 = Path.GetFileName(file) }).@return;
				string dstName = Path.Combine(dir, Path.GetFileNameWithoutExtension(file) + ".pdf");
				try
				{
					File.WriteAllBytes(dstName, client.get(new getRequest { arg0 = id }).@return);
				}
				catch (FaultException<ConversionException> ex)
				{
					Logger.Error("Conversion failed: " + file + ": " + ex.Detail.message);
					// A conversion fault gives null, but delete below still runs for the id.
					dstName = null;
				}
				client.delete(new deleteRequest { arg0 = id });
				return dstName;
			}
		}
	}
}
