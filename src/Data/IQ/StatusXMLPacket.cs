/*
 * Reads a length-prefixed XML status text, parses it, and extracts the transmitter RF frequency
 * into MeasuredFrequency, which keeps its negative-infinity default when that value cannot be
 * obtained.
 */
using System;
using System.Globalization;
using System.Xml;

namespace GURU.Core.Data.IQ
{
    public class StatusXMLPacket : IWRFPacket
    {
        private Int32 xml_len;
        private Int32[] unused;
        private String XML;
        private XmlDocument XMLDoc;

        public Double MeasuredFrequency = Double.NegativeInfinity;

        public StatusXMLPacket(System.IO.BinaryReader br) : base(br)

        {
            xml_len = br.ReadInt32();
            unused = new Int32[17];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }

            XML = new String(br.ReadChars(xml_len));
            XMLDoc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the text are not fetched
            // during parsing.
            XMLDoc.XmlResolver = null;
            // The final character of the text is dropped before parsing; malformed XML throws out
            // of the constructor, because only the frequency lookup sits inside the try.
            XMLDoc.LoadXml(XML.Substring(0,XML.Length - 1));

            try
            {
                XmlNodeList freq = XMLDoc.SelectNodes("/DowStatus/TransmitterStatus/RfFreqHz");
                // Parsing with the invariant culture makes a dot the decimal separator; a missing
                // node or non-numeric text throws, the empty catch absorbs it, and the default
                // value remains.
                MeasuredFrequency = Convert.ToDouble(freq[0].InnerText, CultureInfo.InvariantCulture);
            }

            catch { }

            


        }

        

    }
    
}
