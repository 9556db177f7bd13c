/*
 * Holds the reply of an external operation as plain properties with no behaviour: an error text,
 * payload data, keyed images, phone input pattern, text and prefix, three UI flags, localized
 * strings and a list of order ids.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;

namespace Resto.Front.Api.LanleRa.Services.ExternalOperations
{
    /// <summary>
    /// Ответ внешней операции.
    /// </summary>
    internal class Response
    {
        public string error { get; set; }
        public GarvoliaData data { get; set; }
        public List<Image> images { get; set; }
        public string phone_pattern { get; set; }
        public string phone_text { get; set; }
        public string phone_prefix { get; set; }
        public bool show_violation_of_assets_window { get; set; }
        public bool check_identification { get; set; }
        public bool language_select { get; set; }
        public StringsData strings { get; set; }
        public List<Guid> orders { get; set; }

        /// <summary>
        /// Pairs a key with an image value held as a string.
        /// </summary>
        public class Image
        {
            public string key { get; set; }
            public string image { get; set; }
        }
    }
}
