using Lib.Net.Http.WebPush;
using Lib.Net.Http.WebPush.Authentication;
using System;
using System.Net;

namespace mc7webpush.Notify
{
    /// <summary>
    /// Sends one encrypted Web Push message with VAPID authentication to a browser subscription.
    /// </summary>
    class Notifier
    {
        readonly string _publicKey;
        readonly string _privateKey;

        public string EndPoint { get; private set; }

        public Notifier(string publicKey, string privateKey)
        {
            _publicKey = publicKey;
            _privateKey = privateKey;
        }

        /// <summary>
        /// subscription is the browser's PushSubscription JSON. needUnsubscribe is set when the push
        /// service answers that the subscription is gone.
        /// </summary>
        public bool Send(string subscription, string data, out bool needUnsubscribe, out string errorMsg)
        {
            needUnsubscribe = false;
            errorMsg = "";
            try
            {
                PushSubscription sub = Newtonsoft.Json.JsonConvert.DeserializeObject<PushSubscription>(subscription);
                EndPoint = sub.Endpoint;
                PushServiceClient client = new PushServiceClient { DefaultAuthentication = new VapidAuthentication(_publicKey, _privateKey) };
                client.RequestPushMessageDeliveryAsync(sub, new PushMessage(data)).GetAwaiter().GetResult();
                return true;
            }
            catch (PushServiceClientException ex)
            {
                needUnsubscribe = ex.StatusCode == HttpStatusCode.Gone || ex.StatusCode == HttpStatusCode.NotFound;
                errorMsg = String.Format("{0} {1}", (int)ex.StatusCode, ex.Message);
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
            }
            return false;
        }
    }
}
