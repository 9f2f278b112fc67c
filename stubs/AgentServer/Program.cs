// Stand-in for the agent's server (a server that commands agents, not rebuilt here):
// it listens on the URL prefix given as its only argument, prints for each request
// its Authorization value and its body, and answers 200.
using System;
using System.IO;
using System.Net;

namespace AgentServer
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine("Authorization: " + context.Request.Headers["Authorization"]);
                Console.WriteLine(new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
