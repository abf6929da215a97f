// Stand-in for the push-notification web service mp.asmx, for development and tests only: it answers the SOAP call
// SendPush as the service would and records each push it receives, one line each (UserID, token, flag, text, tab
// separated), in the record file, instead of sending it to a device.
// Usage: PushService <port> <record file>
using System.Net;
using System.Text;
using System.Xml.Linq;

int port = int.Parse(args[0]);
string recordFile = Path.GetFullPath(args[1]);
Directory.CreateDirectory(Path.GetDirectoryName(recordFile));
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("Push service stand-in listening on 127.0.0.1:" + port + ", recording to " + recordFile);
while (true)
{
    HttpListenerContext context = listener.GetContext();
    try
    {
        XDocument request = XDocument.Load(context.Request.InputStream);
        string Field(string name) => request.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
        lock (listener)
            File.AppendAllText(recordFile, string.Join("\t", Field("UserID"), Field("token"), Field("flag"), Field("text").Replace("\n", " ")) + "\n");
        Reply(context, 200, "<SendPushResponse xmlns=\"http://tempuri.org/\"><SendPushResult>true</SendPushResult></SendPushResponse>");
    }
    catch (Exception ex)
    {
        Reply(context, 500, "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault>");
    }
}

static void Reply(HttpListenerContext context, int status, string body)
{
    byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
    context.Response.StatusCode = status;
    context.Response.ContentType = "text/xml; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
