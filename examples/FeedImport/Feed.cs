/*
 * Describes the XML product feed that XmlSerializer reads: Product elements repeat directly under
 * the root and Image elements directly inside each product, with no wrapper lists.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FeedImport
{
    public class Feed
    {
        [XmlElement("Product")]
        public List<FeedProduct> Products { get; set; }
    }

    public class FeedProduct
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public DateTime Changed { get; set; }
        [XmlElement("Image")]
        public List<string> Images { get; set; }
    }
}
