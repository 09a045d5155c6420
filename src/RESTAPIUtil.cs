/*
 * Wraps a REST API in blocking static calls. GetOAuthToken makes a client-credentials token
 * request. DescribeObject, Query and DataAction send bearer-authorized requests through
 * SendAuthorized, which retries once after a 401 with a fresh token from the supplied
 * OAuthTokenProvider. Every call uses one shared HttpClient and first runs SetSecurityProtocol,
 * which can change the process-wide TLS setting. DescribeObject and Query log failures and return
 * null, while DataAction sends a DataTable as XML and, on failure, returns a response whose XML
 * body marks each record as failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace TelraLin.DataManager
{
    public class RESTAPIUtil
    {
        /// <summary>
        /// One client is shared by all calls, so its 30-minute timeout applies to every request; a
        /// request that runs longer throws.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30)
        };

        /// <summary>
        /// Reports problems through the returned OAuthTokenResponse instead of throwing: Success is
        /// false with Message set for missing credentials, a non-2xx reply or any exception, and
        /// Code holds the HTTP status whenever a reply arrived.
        /// </summary>
        public static OAuthTokenResponse GetOAuthToken(string strProtocol, string baseURL, string clientId, string clientSecret)
        {
            OAuthTokenResponse tokenResponse = new OAuthTokenResponse();

            // Checked before any protocol change or network call, so a blank id or secret never
            // reaches the server.
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            {
                tokenResponse.Success = false;
                tokenResponse.Message = "clientId and clientSecret are required.";
                return tokenResponse;
            }

            SetSecurityProtocol(strProtocol);

            try
            {
                var form = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("grant_type", "client_credentials"),
                    new KeyValuePair<string, string>("client_id", clientId),
                    new KeyValuePair<string, string>("client_secret", clientSecret)
                };

                // The credentials are sent twice, in the form body and as an HTTP Basic header;
                // for example, id "a" and secret "b" give "a:b", which Base64-encodes to "YTpi".
                string basicCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));

                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, baseURL + "/oauth/token"))
                {
                    request.Content = new FormUrlEncodedContent(form);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basicCredentials);

                    // Blocks on the async send and read; the using blocks dispose the request and
                    // response on every path, including the early returns.
                    using (HttpResponseMessage httpResponse = httpClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        string body = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        if (httpResponse.IsSuccessStatusCode)
                        {
                            // The ?? covers a body that deserializes to null, such as the JSON
                            // literal null, so Success and Code still have an object to be set on.
                            OAuthTokenResponse parsed = JsonConvert.DeserializeObject<OAuthTokenResponse>(body) ?? new OAuthTokenResponse();
                            parsed.Success = true;
                            parsed.Code = (int)httpResponse.StatusCode;
                            return parsed;
                        }

                        tokenResponse = ParseOAuthError(body);
                        tokenResponse.Code = (int)httpResponse.StatusCode;
                        return tokenResponse;
                    }
                }
            }
            catch (Exception ex)
            {
                tokenResponse.Success = false;
                // GetBaseException reports the innermost cause's message; Code is not assigned on
                // this path.
                tokenResponse.Message = ex.GetBaseException().Message;
                return tokenResponse;
            }
        }

        /// <summary>
        /// Prefers error_description, then error, then the raw body; any deserialization failure,
        /// such as a non-JSON body, also falls back to the raw body.
        /// </summary>
        private static OAuthTokenResponse ParseOAuthError(string body)
        {
            // The OAuth server returns errors as JSON:
            //   { "error": "invalid_client", "error_description": "Invalid client credentials." }
            OAuthTokenResponse errorResponse = new OAuthTokenResponse { Success = false };

            try
            {
                Dictionary<string, string> obj = JsonConvert.DeserializeObject<Dictionary<string, string>>(body);
                if (obj != null && obj.ContainsKey("error_description"))
                {
                    errorResponse.Message = obj["error_description"];
                }
                else if (obj != null && obj.ContainsKey("error"))
                {
                    errorResponse.Message = obj["error"];
                }
                else
                {
                    errorResponse.Message = body;
                }
            }
            catch
            {
                errorResponse.Message = body;
            }

            return errorResponse;
        }

        /// <summary>
        /// Sends once with the current token and, only on 401 Unauthorized, disposes that reply,
        /// invalidates the token and sends a second freshly built request, whose response is
        /// returned whatever its status. createRequest must build a new HttpRequestMessage on each
        /// call, because a sent message can't be sent again.
        /// </summary>
        private static HttpResponseMessage SendAuthorized(OAuthTokenProvider tokenProvider, Func<HttpRequestMessage> createRequest)
        {
            HttpResponseMessage response = SendWithBearer(createRequest(), tokenProvider.GetAccessToken());

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                response.Dispose();

                // The OAuth server's 401 covers both expired and revoked tokens, and HttpContent
                // can't be re-read once sent - so rebuild the request and retry.
                tokenProvider.Invalidate();
                response = SendWithBearer(createRequest(), tokenProvider.GetAccessToken());
            }

            return response;
        }

        private static HttpResponseMessage SendWithBearer(HttpRequestMessage request, string accessToken)
        {
            // Replaces any Authorization header the factory set, so the token passed in is the one
            // sent.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return httpClient.SendAsync(request).GetAwaiter().GetResult();
        }

        private static void SetSecurityProtocol(string strProtocol)
        {
            // Only "https", compared after trimming and lower-casing, changes the setting: " HTTPS
            // " matches, while "http" leaves ServicePointManager untouched. The change is
            // process-wide and lasts for later calls.
            if (strProtocol.Trim().ToLower() == "https")
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
        }

        /// <summary>
        /// Returns the raw JSON description of objectName on a 2xx reply. Otherwise it writes the
        /// status and extracted error to the console and the verbose log and returns null, so
        /// callers must check for null.
        /// </summary>
        public static string DescribeObject(string strProtocol, string baseURL, OAuthTokenProvider tokenProvider, string objectName)
        {
            SetSecurityProtocol(strProtocol);

            string res;

            using (HttpResponseMessage response = SendAuthorized(tokenProvider, () =>
            {
                return new HttpRequestMessage(HttpMethod.Get, baseURL + "/RestApi/Describe/" + objectName)
                {
                    Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } }
                };
            }))
            {
                res = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (!response.IsSuccessStatusCode)
                {
                    string err = "Error: Describe '" + objectName + "' failed (" + DescribeHttpStatus(response) + "): " + ExtractErrorMessage(res);
                    Console.WriteLine(err);
                    Program.WriteToLog(err, "verbose");
                    return null;
                }

                return res;
            }
        }

        // "HTTP 422 Unprocessable" - status code plus optional reason phrase, for error messages.
        private static string DescribeHttpStatus(HttpResponseMessage response)
        {
            return "HTTP " + ((int)response.StatusCode) + " " + response.ReasonPhrase;
        }

        // API error responses are JSON with the message in a field varying by endpoint.
        // Fall back to the raw (truncated) body when there's no recognized field.
        private static string ExtractErrorMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }

            try
            {
                Dictionary<string, object> obj = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
                if (obj != null)
                {
                    // Keys are tried in this order and the first with a non-null value wins, so a
                    // body carrying both Message and error reports Message.
                    foreach (string key in new string[] { "Message", "error_description", "error" })
                    {
                        if (obj.ContainsKey(key) && obj[key] != null)
                        {
                            return obj[key].ToString();
                        }
                    }
                }
            }
            catch
            {
                // Body wasn't JSON; fall through to the raw body.
            }

            string trimmed = body.Trim();
            // Example: a 450-character non-JSON body returns its first 300 characters plus "...",
            // 303 in all; a body of exactly 300 characters is returned unchanged.
            return trimmed.Length <= 300 ? trimmed : trimmed.Substring(0, 300) + "...";
        }

        // XML response format: flip every record's <Success> to false with an ErrorMessage.
        private static string MarkAllRecordsFailed(string requestXml, string recordElementName, string message)
        {
            // Builds the text that replaces every closing record tag. For element "Order" and
            // message "a<b", each "</Order>" becomes a Success of False, an ErrorMessage of
            // "a&lt;b", then "</Order>". The inserted line breaks and indentation follow the
            // formatted reqXML layout.
            string failure = "<Success>False</Success>\r\n   <ErrorMessage>" + System.Security.SecurityElement.Escape(message) + "</ErrorMessage>\r\n  </" + recordElementName + ">";
            return requestXml.Replace("</" + recordElementName + ">", failure);
        }

        private static string RecordElementName(DataTable dtDataRecords, string objectName)
        {
            // Records are written under the table name, so the replacement targets that name;
            // objectName is the fallback when TableName is empty.
            return string.IsNullOrEmpty(dtDataRecords.TableName) ? objectName : dtDataRecords.TableName;
        }

        /// <summary>
        /// Posts the rows of dtDataRecords as XML wrapped in a JSON string and returns the HTTP
        /// response, whose XML body the caller reads. On failure that body is a copy of the request
        /// with every record marked failed. OAuthException is not caught and reaches the caller.
        /// </summary>
        public static HttpResponseMessage DataAction(string strProtocol, string baseURL, OAuthTokenProvider tokenProvider, string matchingField, string objectName, string actionName, DataTable dtDataRecords)
        {
            string req;
            // A new HttpResponseMessage starts with status 200 OK. The exception path returns this
            // object, so there the status reads as success and only the body shows the failure.
            HttpResponseMessage response = new HttpResponseMessage();

            foreach (DataRow dr in dtDataRecords.Rows)
            {
                foreach (DataColumn dc in dtDataRecords.Columns)
                {
                    // Changes the caller's table in place. DataTable.WriteXml omits elements for
                    // null values, so DBNull cells become empty strings to give each record an
                    // element for those columns.
                    if (dr[dc] == DBNull.Value) { dr[dc] = string.Empty; }
                }
            }

            DataSet dataSet = new DataSet();
            // Inside a DataSet, WriteXml wraps the rows in the DataSet's default root name,
            // NewDataSet, which is renamed to Data below.
            dataSet.Tables.Add(dtDataRecords);

            string sentXML = string.Empty;
            string reqXML = string.Empty;

            using (StringWriter sw = new StringWriter())
            {
                dtDataRecords.WriteXml(sw, true);
                // Two copies are kept: sentXML has its line breaks removed for sending, while
                // reqXML keeps the indented layout used by MarkAllRecordsFailed.
                sentXML = sw.ToString().Replace("NewDataSet", "Data").Replace("\r\n", string.Empty);
                reqXML = sw.ToString().Replace("NewDataSet", "Data"); 
            }

            // Serializing a string gives a JSON string literal, so the request body is the whole
            // XML document quoted and escaped, not a JSON object.
            string jsonString = JsonConvert.SerializeObject(sentXML);

            SetSecurityProtocol(strProtocol);

            try
            {
                // The URL is built once and captured by the request factory, so a retry after a
                // 401 posts to the same address.
                req = baseURL + "/RestApi/DataAction/" + objectName + "?action=" + actionName + "&matchingFieldName=" + matchingField ;

                response = SendAuthorized(tokenProvider, () =>
                {
                    // JSON body, XML response - the decoding existing tooling expects.
                    return new HttpRequestMessage(HttpMethod.Post, req)
                    {
                        Content = new StringContent(jsonString, Encoding.UTF8, "application/json"),
                        Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/xml") } }
                    };
                });
            }
            catch (Exception ex) when (!(ex is OAuthException))
            {
                // A lost connection is as bad as a 500 - the caller reads the XML
                // response body, so fabricate a failure for every record.
                reqXML = MarkAllRecordsFailed(reqXML, RecordElementName(dtDataRecords, objectName), "Response timeout");
                // The "Response timeout" message is used for any exception other than
                // OAuthException, not only timeouts.
                response.Content = new StringContent(reqXML, Encoding.UTF8, "application/xml");

                Console.WriteLine("Exception :");
                Console.WriteLine(ex.Message);
                return response;
            }

            if (!response.IsSuccessStatusCode)
            {
                // Non-2xx from the API - the caller reads the XML response body, so
                // fabricate a failure for every record instead of leaving its parse to throw.
                string apiBody = response.Content != null ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult() : string.Empty;
                string httpStatus = DescribeHttpStatus(response);
                string apiMessage = ExtractErrorMessage(apiBody);

                // Example: a 422 with reason "Unprocessable Entity" and JSON Message "Bad field"
                // gives "HTTP 422 Unprocessable Entity: Bad field"; an empty body gives only "HTTP
                // 422 Unprocessable Entity".
                string failMessage = httpStatus;
                if (!string.IsNullOrEmpty(apiMessage))
                {
                    failMessage = httpStatus + ": " + apiMessage;
                }

                Console.WriteLine("Error: DataAction '" + objectName + "' failed (" + failMessage + ")");
                Program.WriteToLog("Error: DataAction '" + objectName + "' failed (" + failMessage + ")", "verbose");

                // The API's body is replaced by the marked-up request, while the non-2xx status
                // code and reason phrase stay on the response.
                response.Content = new StringContent(MarkAllRecordsFailed(reqXML, RecordElementName(dtDataRecords, objectName), failMessage), Encoding.UTF8, "application/xml");
            }

            return response;
        }

        /// <summary>
        /// Runs selectQuery through the Query endpoint and returns the XML result on a 2xx reply,
        /// or logs and returns null otherwise; objectName appears only in the error message.
        /// </summary>
        public static string Query(string strProtocol, string baseURL, OAuthTokenProvider tokenProvider, string objectName, string selectQuery)
        {
            SetSecurityProtocol(strProtocol);

            // EscapeDataString percent-encodes the query text (a space becomes %20) so it stays a
            // single query parameter; useLocaleFormatting=false is sent on every call.
            string requestUrl = baseURL + "/RestApi/Query?selectQuery=" + Uri.EscapeDataString(selectQuery) + "&useLocaleFormatting=false";

            string res;

            using (HttpResponseMessage response = SendAuthorized(tokenProvider, () =>
            {
                return new HttpRequestMessage(HttpMethod.Get, requestUrl)
                {
                    Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/xml") } }
                };
            }))
            {
                res = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (!response.IsSuccessStatusCode)
                {
                    string err = "Error: Query '" + objectName + "' failed (" + DescribeHttpStatus(response) + "): " + ExtractErrorMessage(res);
                    Console.WriteLine(err);
                    Program.WriteToLog(err, "verbose");
                    return null;
                }

                return res;
            }
        }
    }
}
