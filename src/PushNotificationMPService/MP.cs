/*
 * Sends a PushNotification as the document-literal SOAP call SendPush and returns the service's
 * reply as text. Url is set only in the constructor, from the settings, so a later change of that
 * setting reaches only proxies built afterwards.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using velvoVel.Models;

namespace velvoVel.PushNotificationMPService
{
    /// <summary>
    /// Client proxy of the push-notification web service mp.asmx; its address is the setting velvoVel_PushNotificationMPService_MP.
    /// </summary>
    [WebServiceBinding(Name = "MPSoap", Namespace = "http://tempuri.org/")]
    public class MP : SoapHttpClientProtocol
    {
        public MP()
        {
            Url = Properties.Settings.Default.velvoVel_PushNotificationMPService_MP;
        }

        [SoapDocumentMethod("http://tempuri.org/SendPush", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SendPush(PushNotification notification)
        {
            // Invoke sends the notification as the single wrapped parameter; the first result is
            // the SendPushResult text, such as "true" from the PushService program.
            object[] results = Invoke("SendPush", new object[] { notification });
            return (string)results[0];
        }
    }
}
