/*
 * Drives the three payment routes end to end against the running site. Each test registers an
 * applicant and asks the site for a gateway form or order. It then rebuilds the expected signature
 * from merchant secrets read through Site.Setting and posts forged or altered callbacks before the
 * genuine one. AssertPaid reads both the fee flag and the completed stage, so a passing callback
 * must update the applicant row and the support row together. Razorpay payments are first
 * registered on a local test service, so the callbacks can refer to payments it knows of.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace PortalTests
{
    public class PaymentTests
    {
        private readonly Site site = new Site();

        /// <summary>
        /// Produces lowercase hex, the form in which the signatures below are compared.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        private static string Sha512(string text)
        {
            return Hex(SHA512.HashData(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Picks the first order id out of a page; an empty string means the page carried no order.
        /// </summary>
        private static string Order(string page)
        {
            return Regex.Match(page, @"order_[0-9a-f]+").Value;
        }

        /// <summary>
        /// Creates a payment with the given id, order and amount on the local test service, always
        /// in USD. The test fails unless the service answers 200.
        /// </summary>
        private static async Task RegisterPayment(string payment, string order, int amount)
        {
            var registered = await new HttpClient().PostAsync("http://127.0.0.1:8090/razorpay/test/payments",
                new StringContent("{\"id\":\"" + payment + "\",\"order_id\":\"" + order + "\",\"amount\":" + amount + ",\"currency\":\"USD\"}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, registered.StatusCode);
        }

        /// <summary>
        /// Unpaid means a fee flag of 0 (null counts as 0) and stage 1; paid means a flag of 1 and
        /// stage 2.
        /// </summary>
        private static void AssertPaid(Applicant a, bool paid)
        {
            Assert.Equal(paid ? "1" : "0", Site.Scalar("select isnull(feepayment,0) from student_online where studid=@p0", a.StudentId));
            Assert.Equal(paid ? "2" : "1", Site.Scalar("select complete_stage from tb_student_application_support where student_id=@p0", a.StudentId));
        }

        [Fact]
        public async Task PayU_form_is_signed_with_hashSequence_and_a_callback_hashed_with_SALT_pays_the_fee()
        {
            Applicant a = await site.Register();
            string html = await site.PostText("/Home/Payment");
            Assert.Contains("action=\"" + Site.Setting("PAYU_BASE_URL") + "/_payment\"", html);
            var f = Site.FormFields(html);
            string key = Site.Setting("MERCHANT_KEY"), salt = Site.Setting("SALT");
            Assert.Equal("1500", f["amount"]);
            // The request hash is SHA-512 over these pipe-joined fields in order: key, txnid,
            // amount, productinfo, firstname and email. Then come udf1 to udf4 as name, email,
            // phone and application number, six empty fields, and the salt.
            Assert.Equal(Sha512(string.Join("|", key, f["txnid"], "1500", f["productinfo"], "Asha", a.Email, "Asha", a.Email, a.Phone, a.AppNo, "", "", "", "", "", "", salt)), f["hash"]);

            var callback = new List<(string, string)> { ("mihpayid", "403993715"), ("mode", "NB"), ("status", "success"), ("key", key), ("txnid", f["txnid"]), ("amount", "1500"),
                ("productinfo", f["productinfo"]), ("firstname", "Asha"), ("email", a.Email), ("phone", a.Phone), ("udf1", "Asha"), ("udf2", a.Email), ("udf3", a.Phone),
                ("udf4", a.AppNo), ("Error", "E000"), ("bankcode", "HDFB"), ("PG_TYPE", "HDFCPG"), ("bank_ref_num", "871"), ("unmappedstatus", "captured") };
            // The response hash runs the same fields in reverse, starting with the salt and the
            // status. Here an x is appended to the salt, so the site must reject the callback.
            string forged = Sha512(string.Join("|", salt + "x", "success", "", "", "", "", "", "", a.AppNo, a.Phone, a.Email, "Asha", a.Email, "Asha", f["productinfo"], "1500", f["txnid"], key));
            // Callbacks go through a fresh Site, so the site has to match the applicant from the
            // posted fields rather than from a session.
            var rejected = await new Site().Post("/Home/responsepayment", callback.Append(("hash", forged)).ToArray());
            Assert.Equal("/Home/failurepayment", rejected.Headers.Location.OriginalString);
            AssertPaid(a, false);

            string hash = Sha512(string.Join("|", salt, "success", "", "", "", "", "", "", a.AppNo, a.Phone, a.Email, "Asha", a.Email, "Asha", f["productinfo"], "1500", f["txnid"], key));
            await new Site().Post("/Home/responsepayment", callback.Append(("hash", hash)).ToArray());
            AssertPaid(a, true);
            // Exactly one payment-list row, with the application number as its order info, records
            // the PayU success.
            Assert.Equal("1", Site.Scalar("select count(*) from tb_student_application_Payment_List where orderInfo=@p0 and feepayment='1' and Payment_mode='Pay with PayU'", a.AppNo));
        }

        [Fact]
        public async Task Paytm_forms_carry_a_valid_checksum_and_only_a_valid_success_callback_pays_the_fee()
        {
            string key = Site.Setting("MERCHANT_KEY_PTM");
            var test = Site.FormFields(await site.PostText("/Home/PaymentPTTest"));
            // The test form is signed with the same merchant key. The checksum is verified over
            // every field except the checksum itself.
            Assert.True(paytm.CheckSum.verifyCheckSum(key, test.Where(p => p.Key != "CHECKSUMHASH").ToDictionary(p => p.Key, p => p.Value), test["CHECKSUMHASH"]));

            Applicant a = await site.Register();
            var form = Site.FormFields(await site.PostText("/Home/PaymentPT"));
            var signed = form.Where(p => p.Key != "CHECKSUMHASH").ToDictionary(p => p.Key, p => p.Value);
            Assert.True(paytm.CheckSum.verifyCheckSum(key, signed, form["CHECKSUMHASH"]));
            Assert.Equal("1500", form["TXN_AMOUNT"]);
            // The order id begins with the application number, which ties the order to this
            // applicant.
            Assert.StartsWith(a.AppNo, form["ORDER_ID"]);

            var callback = new Dictionary<string, string> { ["MID"] = form["MID"], ["ORDERID"] = form["ORDER_ID"], ["STATUS"] = "TXN_SUCCESS", ["TXNID"] = "20261214111", ["TXNAMOUNT"] = "1500.00",
                ["PAYMENTMODE"] = "UPI", ["CURRENCY"] = "INR", ["RESPCODE"] = "01", ["RESPMSG"] = "Txn Success", ["GATEWAYNAME"] = "PPBL", ["MERC_UNQ_REF"] = form["MERC_UNQ_REF"] };
            // The checksum is computed over the full-fee callback, and then the amount is lowered
            // to 1.00. The posted fields no longer match their checksum, so the site must send the
            // applicant to the failure page.
            string checksum = paytm.CheckSum.generateCheckSum(key, callback);
            callback["TXNAMOUNT"] = "1.00";
            var tampered = await new Site().Post("/Home/responsepaymentpt", callback.Select(p => (p.Key, p.Value)).Append(("CHECKSUMHASH", checksum)).ToArray());
            Assert.Equal("/Home/failurepayment", tampered.Headers.Location.OriginalString);
            AssertPaid(a, false);

            // Restoring the amount makes the same checksum valid again. The stored amount keeps
            // the callback's two-decimal form.
            callback["TXNAMOUNT"] = "1500.00";
            await new Site().Post("/Home/responsepaymentpt", callback.Select(p => (p.Key, p.Value)).Append(("CHECKSUMHASH", checksum)).ToArray());
            AssertPaid(a, true);
            Assert.Equal("1500.00", Site.Scalar("select amount from student_online where studid=@p0", a.StudentId));
        }

        [Fact]
        public async Task Razorpay_order_is_created_and_only_a_captured_payment_of_that_order_and_fee_with_a_valid_signature_pays_the_fee()
        {
            // A second nri applicant, registered on another Site, supplies an order that belongs
            // to someone else.
            Applicant a = await site.Register("nri");
            string order = Order(await site.PostText("/Home/PaymentRazorpay"));
            Assert.NotEqual("", order);
            var other = new Site();
            await other.Register("nri");
            string otherOrder = Order(await other.PostText("/Home/PaymentRazorpay"));
            string secret = Site.Setting("RAZOR_key_secret");
            // The signature is HMAC-SHA256, keyed with the secret, over the order id, a pipe and
            // the payment id, written as lowercase hex. back builds the return URL from payment
            // id, order id and signature.
            Func<string, string, string> sign = (o, payment) => Hex(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(o + "|" + payment)));
            Func<string, string, string, string> back = (payment, o, signature) => "/Home/ResponseRazorpay?razorpay_payment_id=" + payment + "&razorpay_order_id=" + o + "&razorpay_signature=" + signature;

            // A correctly signed callback for a payment that was never registered on the test
            // service still fails.
            var unpaid = await site.Http.GetAsync(back("pay_unpaid1", order, sign(order, "pay_unpaid1")));
            Assert.Equal("/Home/failurepayment", unpaid.Headers.Location.OriginalString);
            AssertPaid(a, false);

            // another applicant's payment of their own order, and a payment of this order for less than the fee
            string others = "pay_o" + Environment.TickCount64, cheaper = "pay_c" + Environment.TickCount64;
            // TickCount64 suffixes keep payment ids distinct between runs.
            await RegisterPayment(others, otherOrder, 5000);
            await RegisterPayment(cheaper, order, 100);
            // Both callbacks are validly signed for their own order, yet neither may pay this fee.
            // One is for the other applicant's order, and the other pays 100 where 5000 succeeds.
            await site.Get(back(others, otherOrder, sign(otherOrder, others)));
            await site.Get(back(cheaper, order, sign(order, cheaper)));
            AssertPaid(a, false);

            string payment = "pay_" + Environment.TickCount64;
            await RegisterPayment(payment, order, 5000);
            // This payment exists and fits the order, but the signature covers a different payment
            // id. The attempt is recorded as TXN_FAILURE under this transaction number.
            await site.Get(back(payment, order, sign(order, "pay_other")));
            AssertPaid(a, false);
            Assert.Equal("TXN_FAILURE", Site.Scalar("select vpcmessage from tb_student_application_Payment_List where transactionNo=@p0", payment));

            await site.Get(back(payment, order, sign(order, payment)));
            AssertPaid(a, true);
            Assert.Equal("Pay with Razor", Site.Scalar("select Payment_mode from student_online where studid=@p0", a.StudentId));
        }

        [Fact]
        public async Task Indian_applicant_schooled_abroad_is_asked_the_usd_fee_by_Paytm_and_Razorpay()
        {
            string email = "abroad" + Environment.TickCount64 + "@example.org";
            // These are stage-one fields for an Indian applicant, with only the school country
            // swapped to 231, which the country list shows as United States.
            var fields = Site.Stage1Fields(email, "8" + Random.Shared.Next(100000000, 999999999), "indian", "").Select(f => f.Item1 == "schoolcountry" ? (f.Item1, "231") : f).ToArray();
            Assert.Equal("\"true\"", await site.PostText("/Home/insertstage1", fields));
            // Paytm is asked for 50 here instead of the 1500 charged to applicants schooled in
            // India.
            Assert.Equal("50", Site.FormFields(await site.PostText("/Home/PaymentPT"))["TXN_AMOUNT"]);
            Assert.NotEqual("", Order(await site.PostText("/Home/PaymentRazorpay")));
        }

        [Fact]
        public async Task Logged_in_applicant_whose_session_lacks_the_fee_details_is_sent_no_zero_amount_payment()
        {
            // The applicant registers elsewhere and only logs in here, then opens /apply. Each
            // gateway action must then produce no payable form at all.
            Applicant a = await new Site().Register();
            await site.Post("/Login", ("email", a.Email), ("password", a.Password));
            await site.Get("/apply");
            Assert.DoesNotContain("name=\"hash\"", await site.PostText("/Home/Payment"));
            Assert.DoesNotContain("TXN_AMOUNT", await site.PostText("/Home/PaymentPT"));
            // An empty order id means no Razorpay order was created.
            Assert.Equal("", Order(await site.PostText("/Home/PaymentRazorpay")));
        }
    }
}
