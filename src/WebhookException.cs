/*
 * An Exception subclass whose three constructors pass an optional message and inner exception
 * unchanged to the base Exception.
 */
using System;

namespace DatevConnector.Webhook
{
    public class WebhookException : Exception
    {
        public WebhookException()
        {
        }

        public WebhookException(string msg)
            : base(msg) { }

        public WebhookException(string msg, Exception e)
            : base(msg, e) { }
    }
}
