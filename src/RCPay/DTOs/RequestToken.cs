/*
 * Token request body for the RCPay OAuth endpoint, built by RCPayApiClient with the username grant
 * and serialized with Newtonsoft.Json.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Get.Plugin.RCPay.Models.RCPay.DTOs
{
    public enum GrantTypes
    {
        [EnumMember(Value = "username")]
        UserName,
        [EnumMember(Value = "refresh_token")]
        RefreshToken
    }

    public class RequestToken
    {
        public RequestToken(GrantTypes grantType, string clientId, string clientSecret, string refreshToken = "", string username = "")
        {
            GrantType = grantType;
            ClientId = clientId;
            ClientSecret = clientSecret;
            RefreshToken = refreshToken;
            Username = username;
        }
        /// <summary>
        /// StringEnumConverter writes the EnumMember values, so UserName goes out as "username" and
        /// RefreshToken as "refresh_token".
        /// </summary>
        [JsonProperty("grant_type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public GrantTypes GrantType { get; set; }

        /// <summary>
        /// Ignore drops this field only when it is null, the default for a string.
        /// </summary>
        [JsonProperty("refresh_token", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string RefreshToken { get; set; }
        
        [JsonProperty("client_id")]
        public string ClientId { get; set; }
        
        [JsonProperty("client_secret")]
        public string ClientSecret { get; set; }
        
        /// <summary>
        /// Has no setter, so every request carries scope with string.Empty.
        /// </summary>
        [JsonProperty("scope")]
        public string Scope => string.Empty;

        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Username { get; set; }
    }
}
