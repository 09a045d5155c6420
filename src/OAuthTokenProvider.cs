using System;
using Newtonsoft.Json;

namespace TelraLin.DataManager
{
    /// <summary>
    /// The response of the platform's OAuth token endpoint.
    /// </summary>
    public class OAuthTokenResponse
    {
        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// In seconds. A missing value deserializes to 0.
        /// </summary>
        [JsonProperty(PropertyName = "expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty(PropertyName = "scope")]
        public string Scope { get; set; }

        /// <summary>False when the request itself failed - Code and Message then describe the error.</summary>
        [JsonIgnore]
        public bool Success { get; set; }

        [JsonIgnore]
        public int Code { get; set; }

        [JsonIgnore]
        public string Message { get; set; }
    }

    /// <summary>
    /// Thrown when the run's OAuth token cannot be retrieved or refreshed.
    /// </summary>
    public class OAuthException : Exception
    {
        public OAuthException(string message) : base(message) { }
    }

    /// <summary>
    /// Holds the run's OAuth access token and renews it when it has expired or has been invalidated.
    /// </summary>
    public class OAuthTokenProvider
    {
        /// <summary>
        /// Tokens are renewed this many seconds early. For example, expires_in 3600 gives a token
        /// reused for 3540 seconds, while expires_in of 60 or less makes every call fetch a new
        /// one.
        /// </summary>
        private const int ExpirySafetyMarginSeconds = 60;

        private readonly string strProtocol;
        private readonly string baseURL;
        private readonly string clientId;
        private readonly string clientSecret;

        private string accessToken;
        private DateTime accessTokenExpiresAtUtc = DateTime.MinValue;

        public OAuthTokenProvider(string strProtocol, string baseURL, string clientId, string clientSecret)
        {
            this.strProtocol = strProtocol;
            this.baseURL = baseURL;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        public string BaseURL => baseURL;
        public DateTime AccessTokenExpiresAtUtc => accessTokenExpiresAtUtc;

        /// <summary>
        /// The current access token, renewing it first if it has expired.
        /// </summary>
        public string GetAccessToken()
        {
            if (!string.IsNullOrEmpty(accessToken) && DateTime.UtcNow < accessTokenExpiresAtUtc)
            {
                return accessToken;
            }

            // False only for the first fetch. Invalidate sets a past expiry rather than MinValue,
            // so the next fetch is logged as a renewal.
            bool isRenewal = accessToken != null || accessTokenExpiresAtUtc != DateTime.MinValue;

            OAuthTokenResponse response = RESTAPIUtil.GetOAuthToken(strProtocol, baseURL, clientId, clientSecret);
            // On failure an OAuthException is thrown, and the previous token and expiry stay as
            // they were.
            if (!response.Success || string.IsNullOrEmpty(response.AccessToken))
            {
                string reason = response.Success ? "the response did not contain an access_token" : response.Message;
                throw new OAuthException("Failed to retrieve an OAuth access token from '" + baseURL + "/oauth/token' (HTTP " + response.Code + "): " + reason);
            }

            accessToken = response.AccessToken;
            accessTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(response.ExpiresIn - ExpirySafetyMarginSeconds);

            if (isRenewal)
            {
                Program.WriteToLog("OAuth access token renewed, expires at='" + accessTokenExpiresAtUtc.ToString("u") + "'", "verbose");
            }

            return accessToken;
        }

        /// <summary>
        /// Called when the platform rejected the request with HTTP 401 - the next caller attempt retrieves a new token.
        /// </summary>
        public void Invalidate()
        {
            accessToken = null;
            accessTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(-1);
        }
    }
}
