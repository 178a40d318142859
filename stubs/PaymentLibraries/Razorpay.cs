// Stand-in for the vendor's Razorpay .NET library (not the real product): only the members src/ calls.
// Orders are really created over HTTP at the address in appSettings RAZOR_API_URL (the gateway stand-in).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Razorpay.Api
{
    public class RazorpayClient
    {
        internal static string LastSecret;
        internal readonly string Key, Secret;

        public RazorpayClient(string key, string secret)
        {
            Key = key; Secret = secret; LastSecret = secret;
            Order = new OrderClient(this);
        }

        public OrderClient Order { get; private set; }
    }

    public class OrderClient
    {
        private readonly RazorpayClient client;
        internal OrderClient(RazorpayClient client) { this.client = client; }

        public Order Create(Dictionary<string, object> options)
        {
            string baseUrl = ConfigurationManager.AppSettings["RAZOR_API_URL"];
            if (string.IsNullOrEmpty(baseUrl)) throw new InvalidOperationException("appSettings RAZOR_API_URL is not set");
            var request = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + "/orders");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(client.Key + ":" + client.Secret));
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(options));
            request.ContentLength = body.Length;
            using (var s = request.GetRequestStream()) s.Write(body, 0, body.Length);
            string text;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) text = reader.ReadToEnd();
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    throw new Exception("Razorpay order creation failed: " + reader.ReadToEnd(), e);
            }
            return new Order(JObject.Parse(text));
        }
    }

    public class Order
    {
        private readonly JObject attributes;
        internal Order(JObject attributes) { this.attributes = attributes; }

        public object this[string key]
        {
            get
            {
                JToken t = attributes[key];
                var v = t as JValue;
                return v != null ? v.Value : t;
            }
        }
    }

    public static class Utils
    {
        // Checks razorpay_signature == hex(HMAC-SHA256(secret, order_id + "|" + payment_id)),
        // with the secret of the RazorpayClient constructed last.
        public static void verifyPaymentSignature(Dictionary<string, string> attributes)
        {
            string orderId, paymentId, signature;
            attributes.TryGetValue("razorpay_order_id", out orderId);
            attributes.TryGetValue("razorpay_payment_id", out paymentId);
            attributes.TryGetValue("razorpay_signature", out signature);
            string secret = RazorpayClient.LastSecret;
            if (secret == null || signature == null)
                throw new Errors.SignatureVerificationError("Invalid signature passed");
            string expected;
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                byte[] mac = h.ComputeHash(Encoding.UTF8.GetBytes(orderId + "|" + paymentId));
                var sb = new StringBuilder();
                foreach (byte b in mac) sb.Append(b.ToString("x2"));
                expected = sb.ToString();
            }
            if (!string.Equals(expected, signature, StringComparison.Ordinal))
                throw new Errors.SignatureVerificationError("Invalid signature passed");
        }
    }
}

namespace Razorpay.Api.Errors
{
    public class SignatureVerificationError : Exception
    {
        public SignatureVerificationError(string message) : base(message) { }
    }
}
