using System;
using MELNERA.API;
using MELNERA.API.Mail;

namespace MailExample
{
	/// <summary>
	/// Verifies an address and sends it a templated message (variables and tags) through the mail
	/// API. Usage: MailExample.exe address [address...]; every address is handled in turn, so an
	/// address the API refuses shows the refusal. The API's URL is fixed in MailService; set
	/// http_proxy to reach another server.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("Usage: MailExample.exe address [address...]");
				return 2;
			}

			MailService service = new MailService();
			int failures = 0;
			foreach (string address in args)
			{
				Message message = new Message();
				message.Project = "AutoTraq";
				message.Template = "station-report";
				message.SetVariable("StationName", Environment.MachineName);
				message.SetVariable("SentAt", DateTimeOffset.Now.ToString("u"));
				message.SetTag("example");
				message.SetTag("autotraq");

				try
				{
					if (!service.VerifyAddress(address))
					{
						Console.WriteLine("{0}: the mail API does not accept this address.", address);
						failures++;
						continue;
					}
					service.SendMessage(address, message);
					Console.WriteLine("{0}: message \"{1}\" sent.", address, message.Template);
				}
				catch (APIResultException ex)
				{
					Console.WriteLine("{0}: refused: {1}", address, ex.Message);
					failures++;
				}
			}
			return failures == 0 ? 0 : 1;
		}
	}
}
