using System;
using DatevConnector.Domain;
using DatevConnector.Webhook;

// Does the host program's part and no more: prepares the controller with the nine arguments,
// prints the connection state and each call event, dials each number read from standard input
// and closes the connection at the end of input.
if (args.Length != 9)
{
    Console.Error.WriteLine("usage: Example AUTH_KEY CALL_URL OWN_NUMBER COUNTRY_CODE WEBHOOK_SERVER DEVICE_ID CALL_URL_USER CALL_URL_PASSWORD USE_OWN_CALL_URL");
    return 1;
}
var controller = new WebhookController();
controller.PrepareConnection(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], bool.Parse(args[8]));
IPbxController pbx = controller;
pbx.AddConnectionStateHandler((sender, e) => Console.WriteLine($"Connected: {e.Connected}"));
pbx.AddCallEventHandler((sender, e) => Console.WriteLine($"Call {e.CallId}: {e.State} from {e.From} to {e.To}"));
pbx.OpenConnection();
string number;
while ((number = Console.ReadLine()) != null)
{
    try
    {
        pbx.Dial(number, Guid.NewGuid().ToString());
    }
    catch (WebhookException e)
    {
        Console.WriteLine($"Dial failed: {e.Message}");
    }
}
pbx.CloseConnection();
return 0;
