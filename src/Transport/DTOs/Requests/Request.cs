/*
 * Base request body that serializes the organization id as "organizationId"; the other requests
 * add their own fields to it.
 */
using Newtonsoft.Json;
using System;

namespace Get.Plugin.RCPay.Models.Transport.DTOs.Requests
{
    public class Request
    {
        [JsonProperty("organizationId")]
        public Guid OrganizationId { get; set; }

        public Request(Guid organizationId)
        {
            OrganizationId = organizationId;
        }
    }
}
