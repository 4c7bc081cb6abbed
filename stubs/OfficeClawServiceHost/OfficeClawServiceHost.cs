// Stand-in for the OfficeClaw backend service host, which this repository
// doesn't hold: listens on the URL given on its command line and answers
// GET /health as the OfficeClaw API does, until it is ended.
using System.Net;
using System.Text;

internal static class OfficeClawServiceHost
{
    private static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args[0].TrimEnd('/') + "/");
        listener.Start();
        byte[] health = Encoding.UTF8.GetBytes("{\"service\":\"officeclaw-api\",\"status\":\"ok\"}");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            if (context.Request.Url.AbsolutePath == "/health")
            {
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(health, 0, health.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}
