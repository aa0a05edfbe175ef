/*
 * Adds a bearer token to each Microsoft Graph request for Kiota's request pipeline. The first
 * AuthenticateRequestAsync posts the client id and secret to the tenant's token endpoint, reads
 * access_token from the JSON reply and keeps it in _accessToken. Every later call on the same
 * instance reuses that token without another token request.
 */
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RecordImporter.Models
{
    /// <summary>
    /// Signs Graph requests with a client-credentials token from {adInstance}{tenantID}/oauth2/v2.0/token.
    /// A refused token request throws.
    /// </summary>
    public class AzureAuthenticationProvider : IAuthenticationProvider
    {
        /// <summary>
        /// One HttpClient is shared by every instance, so token requests reuse its connections
        /// instead of opening a new client each time.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly string _clientID;
        private readonly string _secretKey;
        private readonly string _tokenUrl;
        private string _accessToken;

        public AzureAuthenticationProvider(string clientID, string secretKey, string adInstance, string tenantID)
        {
            _clientID = clientID;
            _secretKey = secretKey;
            _tokenUrl = adInstance + tenantID + "/oauth2/v2.0/token";
        }

        public async Task AuthenticateRequestAsync(RequestInformation request, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
        {
            if (_accessToken == null)
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "client_id", _clientID },
                    { "client_secret", _secretKey },
                    { "scope", "https://graph.microsoft.com/.default" },
                    { "grant_type", "client_credentials" }
                });
                using (HttpResponseMessage response = await _httpClient.PostAsync(_tokenUrl, form, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    // A reply without access_token leaves _accessToken null, so the next call asks
                    // for a token again.
                    _accessToken = (string)JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken))["access_token"];
                }
            }
            // The header is added to each request, including the first, which waits for the token.
            request.Headers.Add("Authorization", "Bearer " + _accessToken);
        }
    }
}
