using System;
using System.IO;

using AlbeVex;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

namespace SignMessage
{
    /// <summary>
    /// Does Exchange's part for one message file: loads the factory, makes the agent, raises
    /// OnCategorizedMessage once and writes the resulting content.
    /// Usage: SignMessage INPUT.eml [OUTPUT.eml]; without OUTPUT it writes to standard output.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SignMessage INPUT.eml [OUTPUT.eml]");
                return 2;
            }
            RoutingAgentFactory factory = new DKSignerFactory();
            RoutingAgent agent = factory.CreateAgent(new SmtpServer());
            MailItem item = new MailItem(File.ReadAllBytes(args[0]));
            agent.RaiseCategorizedMessage(item);

            Stream output;
            if (args.Length > 1)
                output = File.Create(args[1]);
            else
                output = Console.OpenStandardOutput();
            Stream content = item.GetMimeReadStream();
            content.CopyTo(output);
            content.Close();
            output.Close();
            return 0;
        }
    }
}
