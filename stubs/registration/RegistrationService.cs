// Stand-in for the remote registration service, the SOAP endpoint that the setting
// activation_eu_pelvovan_activation_Activation names. It listens on the loopback prefix given on its
// command line (e.g. http://localhost:8731/services/Activation/), prints "registered <serial>" for
// each registerUnit POST and answers 202 Accepted; a request without a serialNumber gets 400.
// It runs until stopped.
using System;
using System.Net;
using System.Xml;

namespace registration
{
    class RegistrationService
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string serialNumber = null;
                try
                {
                    XmlDocument envelope = new XmlDocument();
                    envelope.Load(context.Request.InputStream);
                    XmlNode node = envelope.GetElementsByTagName("serialNumber", "http://registration.ws.ideal.com")[0];
                    if (node != null) serialNumber = node.InnerText;
                }
                catch (XmlException)
                {
                }

                if (context.Request.HttpMethod == "POST" && !string.IsNullOrEmpty(serialNumber))
                {
                    Console.WriteLine("registered " + serialNumber);
                    context.Response.StatusCode = 202;
                }
                else
                {
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }
    }
}
