/*
 * Console client that connects to the address given as the first argument, or a local echo
 * address, prints connection changes and received content as UTF-8, and sends each typed line.
 * Program is its own logger and writes to standard error.
 */
using System;
using System.Text;
using CYTELOR.Interface;

namespace CYTELOR.WebSocketMessageService.Example
{
    public class Program : ILogger
    {
        public void WriteException(Exception exc)
        {
            Console.Error.WriteLine(exc);
        }

        public void WriteError(string message)
        {
            Console.Error.WriteLine(message);
        }

        public static void Main(string[] args)
        {
            using var service = new WebSocketMessageService(new Program(), args.Length > 0 ? args[0] : "ws://127.0.0.1:4649/echo");
            service.OnChanelConnected += () => Console.WriteLine("connected");
            service.OnChanelDisconnected += () => Console.WriteLine("disconnected");
            service.OnReceivedMessageContent += messageContent => Console.WriteLine("received: " + Encoding.UTF8.GetString(messageContent));
            service.Open();

            string line;

            // End of input gives null and ends the loop, as an empty line does; the using
            // declaration then disposes the service.
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                if (!service.SendMessage(line))
                {
                    Console.WriteLine("not sent: " + line);
                }
            }
        }
    }
}
