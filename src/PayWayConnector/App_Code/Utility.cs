/*
 * Builds the form-encoded parameter string for a payment token request, posts it to obtain a
 * single-use token and the payment page URL, and decrypts and verifies the parameters the payment
 * service sends back. BuildParametersRequest turns a CreatePaymentRequest into that body and calls
 * BuildInformationFields to write the repeated information_fields and hidden_fields parameters.
 * The caller turns the returned StringBuilder into a string and passes it to MakePaymentRequest as
 * tokenRequest. DecryptParameters handles the return leg on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace PayWayConnector.App_Code
{
    /// <summary>
    /// Has only static methods and no fields, so calls share no state beyond the process-wide
    /// ServicePointManager settings that MakePaymentRequest changes.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// Appends the fixed credentials first, then the information and hidden field groups, then
        /// each optional setting that has a value, and finally one parameter per line item. Every
        /// parameter after the first starts with '&amp;', so the result is a complete query-style
        /// body. Most string values are URL-encoded, and empty or null optional strings are left
        /// out entirely.
        /// </summary>
        public static StringBuilder BuildParametersRequest(CreatePaymentRequest createPaymentRequest, string username,
                                                           string password, string billerCode, string merchantId,
                                                           string paypalEmail, string requestPaymentId, string payWayPaymentUrl)
        {
            var dictCustomerDetails = new Dictionary<string, string>();
            var dictHiddenField = new Dictionary<string, string>();
            var sb = new StringBuilder();

            sb.Append("username=");
            sb.Append(HttpUtility.UrlEncode(username));
            sb.Append("&password=");
            sb.Append(HttpUtility.UrlEncode(password));
            sb.Append("&biller_code=");
            sb.Append(HttpUtility.UrlEncode(billerCode));
            sb.Append("&merchant_id=");
            sb.Append(HttpUtility.UrlEncode(merchantId));
            sb.Append("&paypal_email=");
            sb.Append(HttpUtility.UrlEncode(paypalEmail));

            // Standard customer fields are stored under their own names, which
            // BuildInformationFields writes as a field name followed by its value.
            if (!string.IsNullOrEmpty(createPaymentRequest.Customer.Address))
            {
                dictCustomerDetails.Add("Address", createPaymentRequest.Customer.Address);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Customer.Address2))
            {
                dictCustomerDetails.Add("Address2", createPaymentRequest.Customer.Address2);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Customer.Name))
            {
                dictCustomerDetails.Add("Name", createPaymentRequest.Customer.Name);
            }

            // Each pipe-separated name becomes a custom field with no value. The "_custom_" prefix
            // keeps it apart from Address, Address2 and Name. A name listed twice, as in "a|a",
            // makes Dictionary.Add throw ArgumentException.
            if (!string.IsNullOrEmpty(createPaymentRequest.InformationFields))
            {
                string[] informationFields = createPaymentRequest.InformationFields.Split(new[] { "|" },
                                                                                          StringSplitOptions.RemoveEmptyEntries);
                foreach (string key in informationFields)
                {
                    dictCustomerDetails.Add("_custom_" + key, key);
                }
            }
            // The group header is written even when the dictionary is empty, giving a bare
            // "&information_fields=".
            string customerDetailFields = BuildInformationFields(dictCustomerDetails, "information_fields");
            sb.Append(customerDetailFields);

            // Same scheme as the customer fields, but under hidden_fields: named values first,
            // then the pipe-separated custom names.
            if (!string.IsNullOrEmpty(requestPaymentId))
            {
                dictHiddenField.Add("RequestPaymentId", requestPaymentId);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PromotionCode))
            {
                dictHiddenField.Add("PromotionCode", createPaymentRequest.Payment.PromotionCode);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PartnerCode))
            {
                dictHiddenField.Add("PartnerCode", createPaymentRequest.Payment.PartnerCode);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.HiddenFields))
            {
                string[] hiddenFields = createPaymentRequest.HiddenFields.Split(new[] { "|" },
                                                                                StringSplitOptions.RemoveEmptyEntries);
                foreach (string key in hiddenFields)
                {
                    dictHiddenField.Add("_custom_" + key, key);
                }
            }
            string hiddenDetailFields = BuildInformationFields(dictHiddenField, "hidden_fields");
            sb.Append(hiddenDetailFields);

            // From here on, each optional setting is appended only when it has a value, so a blank
            // property never reaches the request.
            if (!string.IsNullOrEmpty(createPaymentRequest.RequiredFields))
            {
                sb.Append("&required_fields=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.RequiredFields));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.SuppressFields))
            {
                sb.Append("&suppress_field_names=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.SuppressFields));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.ReceiptAddress))
            {
                sb.Append("&receipt_address=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.Payment.ReceiptAddress));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.SurchargeRates))
            {
                sb.Append("&surcharge_rates=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.Payment.SurchargeRates));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentReference))
            {
                sb.Append("&payment_reference=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.Payment.PaymentReference));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentReferenceText))
            {
                sb.Append("&payment_reference_text=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.Payment.PaymentReferenceText));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentReferenceTextHelp))
            {
                sb.Append("&payment_reference_text_help=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.Payment.PaymentReferenceTextHelp));
            }
            // The length limits, amount bounds and GST rate are sent only when non-zero, so a zero
            // value means the setting is omitted.
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentReferenceMinimumLength.ToString()) &&
                createPaymentRequest.Payment.PaymentReferenceMinimumLength != 0)
            {
                sb.Append("&payment_reference_minimum_length=");
                sb.Append(createPaymentRequest.Payment.PaymentReferenceMinimumLength);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentReferenceMaximumLength.ToString()) &&
                createPaymentRequest.Payment.PaymentReferenceMaximumLength != 0)
            {
                sb.Append("&payment_reference_maximum_length=");
                sb.Append(createPaymentRequest.Payment.PaymentReferenceMaximumLength);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentReferenceCheckDigitAlgorithm))
            {
                sb.Append("&payment_reference_check_digit_algorithm=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.Payment.PaymentReferenceCheckDigitAlgorithm));
            }
            // These settings have no zero test, so they are sent whenever their text form is
            // non-empty, written as that default text.
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentReferenceChange.ToString()))
            {
                sb.Append("&payment_reference_change=");
                sb.Append(createPaymentRequest.Payment.PaymentReferenceChange);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentReferenceRequired.ToString()))
            {
                sb.Append("&payment_reference_required=");
                sb.Append(createPaymentRequest.Payment.PaymentReferenceRequired);
            }
            // Formatting with the invariant culture always writes a dot as the decimal separator,
            // for example 12.50 rather than 12,50 under a culture that uses commas.
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentAmount.ToString()) &&
                createPaymentRequest.Payment.PaymentAmount != 0)
            {
                sb.Append("&payment_amount=");
                sb.Append(createPaymentRequest.Payment.PaymentAmount.ToString(CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentAmountText))
            {
                sb.Append("&payment_amount_text=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.Payment.PaymentAmountText));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentAmountTextHelp))
            {
                sb.Append("&payment_amount_text_help=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.Payment.PaymentAmountTextHelp));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentAmountMinimum.ToString()) &&
                createPaymentRequest.Payment.PaymentAmountMinimum != 0)
            {
                sb.Append("&payment_amount_minimum=");
                sb.Append(createPaymentRequest.Payment.PaymentAmountMinimum);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentAmountMaximum.ToString()) &&
                createPaymentRequest.Payment.PaymentAmountMaximum != 0)
            {
                sb.Append("&payment_amount_maximum=");
                sb.Append(createPaymentRequest.Payment.PaymentAmountMaximum);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentAmountChange.ToString()))
            {
                sb.Append("&payment_amount_change=");
                sb.Append(createPaymentRequest.Payment.PaymentAmountChange);
            }
            // The GST rate also uses the invariant culture, so its decimal separator is a dot on
            // any server culture.
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.GSTRate.ToString()) &&
                createPaymentRequest.Payment.GSTRate != 0)
            {
                sb.Append("&gst_rate=");
                sb.Append(createPaymentRequest.Payment.GSTRate.ToString(CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.GSTAdded.ToString()))
            {
                sb.Append("&gst_added=");
                sb.Append(createPaymentRequest.Payment.GSTAdded);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.GSTExemptField))
            {
                sb.Append("&gst_exempt_fields=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.Payment.GSTExemptField));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.DisplayZeroQuantity.ToString()))
            {
                sb.Append("&print_zero_qty=");
                sb.Append(createPaymentRequest.Payment.DisplayZeroQuantity);
            }

            // The return-link settings follow the same rule: they are appended only when they have
            // a value, and most are URL-encoded.
            if (!string.IsNullOrEmpty(createPaymentRequest.ReturnLinkUrl))
            {
                sb.Append("&return_link_url=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.ReturnLinkUrl));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.ReturnLinkText))
            {
                sb.Append("&return_link_text=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.ReturnLinkText));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.ReturnLinkRedirect.ToString()))
            {
                sb.Append("&return_link_redirect=");
                sb.Append(createPaymentRequest.ReturnLinkRedirect);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.ReturnLinkPaymentStatus))
            {
                sb.Append("&return_link_payment_status=");
                sb.Append(createPaymentRequest.ReturnLinkPaymentStatus);
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.ReturnLinkUrlPrePayment))
            {
                sb.Append("&return_link_url_pre_payment=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.ReturnLinkUrlPrePayment));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.ReturnLinkTextPrePayment))
            {
                sb.Append("&return_link_text_pre_payment=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.ReturnLinkTextPrePayment));
            }
            if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentAlert))
            {
                sb.Append("&payment_alert=");
                sb.Append(HttpUtility.UrlEncode(createPaymentRequest.Payment.PaymentAlert));
            }

            //Add all the items to pass detail lines for payment.
            foreach (LineItem item in createPaymentRequest.Items)
            {
                // Each item becomes a parameter named after its encoded description, with the
                // value "quantity,unit cost". For example, "Widget" with quantity 2 and cost 9.5
                // gives "&Widget=2%2c9.5".
                string desc = item.Description;
                int qty = item.Quantity;
                decimal cost = item.UnitCost;
                sb.Append("&");
                sb.Append(HttpUtility.UrlEncode(desc));
                sb.Append("=");
                sb.Append(HttpUtility.UrlEncode(qty + "," + cost.ToString(CultureInfo.InvariantCulture)));
            }

            // The builder is returned as is, and the caller must call ToString before passing the
            // body on as tokenRequest.
            return sb;
        }

        public static string MakePaymentRequest(string payWayBaseUrl, string billerCode, string tokenRequest,
                                                string proxyHost, string proxyPort, bool tailoredSolution, out string singleUseToken)
        {
            // These ServicePointManager settings apply to the whole process, not just this
            // request, so they also affect every later HTTP call the application makes.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 |
                                                   SecurityProtocolType.Tls |
                                                   SecurityProtocolType.Tls11 |
                                                   SecurityProtocolType.Tls12;

            // The token endpoint is the base URL plus "RequestToken", so payWayBaseUrl must end
            // with a path separator.
            var request = (HttpWebRequest)WebRequest.Create(payWayBaseUrl + "RequestToken");

            request.KeepAlive = false;
            request.Method = "POST";
            request.Timeout = 60000; // timeout in milliseconds
            request.ContentType = "application/x-www-form-urlencoded; charset=" + Encoding.UTF8.WebName;

            // The body is encoded as UTF-8 to match the charset declared in ContentType.
            var requestBuffer = Encoding.UTF8.GetBytes(tokenRequest);

            // A proxy is used only when both host and port are non-empty; otherwise the request
            // keeps its default proxy setting.
            if (proxyHost.Length > 0 && proxyPort.Length > 0)
            {
                var proxyUri = proxyHost + ":" + proxyPort;
                request.Proxy = new WebProxy(proxyUri);
            }

            // The body must be written and its stream closed before GetResponse is called, which
            // sends the request and waits up to the sixty-second timeout.
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(requestBuffer, 0, requestBuffer.Length);
            }

            string content;
            using (WebResponse response = request.GetResponse())
            using (Stream responseStream = response.GetResponseStream())
            using (var sr = new StreamReader(responseStream, Encoding.UTF8))
            {
                content = sr.ReadToEnd();
            }

            // The response is read as '&'-separated name=value pairs. Only "token" and "error" are
            // acted on, and all other names are ignored.
            var parameters = content.Split('&');

            string token = null;

            for (int i = 0; i < parameters.Length; i++)
            {
                string parameter = parameters[i];
                // Splitting into at most two parts keeps any '=' inside the value. For example,
                // "token=ab=c" yields the token "ab=c".
                string[] parts = parameter.Split(new[] { '=' }, 2);
                if ("token".Equals(parts[0]))
                {
                    token = parts[1];

                }
                else if ("error".Equals(parts[0]))
                {
                    // An error pair stops processing at once, and its value becomes the exception
                    // message.
                    throw new Exception(parts[1]);
                }
            }

            string requestUrl;
            // The tailored option sends the browser to a local relative page instead of the
            // service's own MakePayment page. Both targets get the same query string.
            if (tailoredSolution)
            {
                requestUrl = "./EnterCCDetails.aspx";
            }
            else
            {
                requestUrl = payWayBaseUrl + "MakePayment";
            }
            // The result looks like "<base>MakePayment?biller_code=123&token=xyz". The raw token
            // is also returned through singleUseToken.
            requestUrl = requestUrl + "?biller_code=" + HttpUtility.UrlEncode(billerCode) + "&token=" + HttpUtility.UrlEncode(token);
            singleUseToken = token;
            return requestUrl;
        }

        /// <summary>
        /// Returns the customer information fields.
        /// </summary>
        /// <param name="informationFields">Field names and values to add.</param>
        /// <param name="fieldType">Name of the request parameter the fields are listed under.</param>
        /// <returns>The fields as request parameters.</returns>
        public static string BuildInformationFields(Dictionary<string, string> informationFields, string fieldType)
        {
            // Worked example: with {"Name": "Jo Bloggs", "_custom_Colour": "Colour"} and fieldType
            // "information_fields", the result is
            // "&information_fields=Name&Name=Jo+Bloggs&information_fields=Colour". An empty
            // dictionary still yields "&information_fields=".
            var sb = new StringBuilder();
            int indx = 0;
            sb.Append("&");
            sb.Append(fieldType);
            sb.Append("=");
            foreach (var di in informationFields)
            {
                // The first entry reuses the header written above, and each later entry repeats
                // the fieldType parameter so that the field list stays in step.
                if (indx > 0)
                {
                    sb.Append("&");
                    sb.Append(fieldType);
                    sb.Append("=");
                }
                // A plain entry lists its name and then sends its value as a separate parameter.
                // The name itself is not URL-encoded, so keys must already be safe in a query
                // string.
                if (!di.Key.ToLowerInvariant().StartsWith("_custom_"))
                {
                    sb.Append(di.Key);
                    sb.Append("&");
                    sb.Append(di.Key + "=" + HttpUtility.UrlEncode(di.Value));
                }
                else
                {
                    // Custom entries contribute only their encoded name and no value parameter.
                    sb.Append(HttpUtility.UrlEncode(di.Value));
                }
                indx++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decrypts the parameters from the PayWay site and return a hashtable of NVP.
        /// </summary>
        /// <param name="base64Key">Shared Secret Encryption key used for AES.</param>
        /// <param name="encryptedParametersText">Encrypted parameters sent from PayWay.</param>
        /// <param name="signatureText">Signature of text sent from PayWay.</param>
        /// <returns>Returns a hashtable of NVP from PayWay.</returns>
        public static IDictionary DecryptParameters(string base64Key, string encryptedParametersText,
                                                    string signatureText)
        {
            // Both the key and the parameters arrive Base64-encoded. A malformed string makes
            // Convert.FromBase64String throw FormatException before any decryption is attempted.
            var key = Convert.FromBase64String(base64Key);
            var encryptedParameters = Convert.FromBase64String(encryptedParametersText);

            // AES in CBC mode with PKCS7 padding and an IV of sixteen zero bytes. Assigning Key
            // replaces the KeySize set above, so the decoded key must be 16, 24 or 32 bytes long.
            var rij = new RijndaelManaged();
            rij.KeySize = 128;
            rij.BlockSize = 128;
            rij.Mode = CipherMode.CBC;
            rij.Padding = PaddingMode.PKCS7;
            rij.IV = new byte[16];
            rij.Key = key;
            ICryptoTransform decryptor = rij.CreateDecryptor();
            byte[] decryptedParameters = decryptor.TransformFinalBlock(encryptedParameters, 0,
                                                                       encryptedParameters.Length);
            // The decrypted bytes are read as ASCII, so the parameters are expected to be
            // URL-encoded text.
            string parametersResponseText = Encoding.ASCII.GetString(decryptedParameters);

            // The signature is checked by hashing the decrypted plaintext with MD5 and comparing
            // the result with the decrypted signature.
            var hashingAlgorithm = new MD5CryptoServiceProvider();
            byte[] calculatedHashedPlainText = hashingAlgorithm.ComputeHash(decryptedParameters);

            byte[] hashedPlainText = Convert.FromBase64String(signatureText);
            // The signature is decrypted with the same decryptor, key and IV as the parameters, so
            // it must have been encrypted the same way.
            byte[] decryptedHashedPlainText = decryptor.TransformFinalBlock(hashedPlainText, 0, hashedPlainText.Length);

            // A length mismatch and any differing byte throw the same CryptographicException, and
            // no parameters are returned unless every byte matches.
            if (decryptedHashedPlainText.Length != calculatedHashedPlainText.Length)
            {
                throw new CryptographicException("Invalid parameters signature");
            }

            for (int counter = 0; counter < decryptedHashedPlainText.Length; counter++)
            {
                if (calculatedHashedPlainText[counter] != decryptedHashedPlainText[counter])
                {
                    throw new CryptographicException("Invalid parameters signature");
                }
            }

            // Worked example: the plaintext "a=1&b=x%20y" becomes {"a": "1", "b": "x y"}.
            // UrlDecode also turns '+' into a space.
            var hashtable = new Hashtable();
            string[] parametersParsed = parametersResponseText.Split('&');
            foreach (string parameter in parametersParsed)
            {
                // Unlike the token response, this split has no limit, so only the text before a
                // second '=' becomes the value. A pair without '=' makes parts[1] throw, and a
                // repeated name makes Hashtable.Add throw ArgumentException.
                string[] parts = parameter.Split('=');
                hashtable.Add(HttpUtility.UrlDecode(parts[0]), HttpUtility.UrlDecode(parts[1]));
            }

            return hashtable;
        }
    }
}
