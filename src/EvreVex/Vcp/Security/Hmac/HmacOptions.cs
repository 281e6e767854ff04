/*
 * Settings for HMAC request validation: a date format and how far a request timestamp may differ
 * from the server clock.
 */
using System;

namespace EvreVex.Vcp.Security.Hmac
{
    public class HmacOptions
    {
        public string DateFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// HmacValidator accepts timestamps within this span on either side of now, and also keeps
        /// each used signature for this long past its timestamp.
        /// </summary>
        public TimeSpan AllowedDateDrift { get; set; } = TimeSpan.FromMinutes(5);
    }
}
