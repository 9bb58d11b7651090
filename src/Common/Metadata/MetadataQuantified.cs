/*
 * Holds image metadata as an ordered list of name, value and unit quantities, and turns it into
 * XML text and back with XmlSerializer so that the whole list fits in one string. Serialize and
 * Deserialize build the serializer for the same type, so text written by one reads back with the
 * other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Rendario.Common.Metadata.Interfaces.Quantified;

namespace Rendario.Common.Metadata
    {
    /// <summary>
    /// XmlSerializer writes and reads this type through its public get/set properties and its
    /// implicit parameterless constructor. The attribute lets BinaryFormatter copy it inside an
    /// image.
    /// </summary>
    [Serializable()]
    public class Quantity
        {
        private string name;
        private double value;
        private string unit;

        public string Name
            {
            get { return name; }
            set { name = value; }
            }

        public double Value
            {
            get { return this.value; }
            set { this.value = value; }
            }

        public string Unit
            {
            get { return unit; }
            set { unit = value; }
            }
        }

    /// <summary>
    /// The metadata of an image as a list of named quantities, stored as XML in the Xml tag.
    /// </summary>
    [Serializable()]
    public class MetadataQuantified : IMetadataQuantified
        {
        /// <summary>
        /// The list is initialised so that a new instance accepts Add at once, as the callers do.
        /// </summary>
        private List<Quantity> quantities = new List<Quantity>();

        public List<Quantity> Quantities
            {
            get { return quantities; }
            set { quantities = value; }
            }

        public string Serialize()
            {
            var writer = new StringWriter();
            new XmlSerializer(typeof(MetadataQuantified)).Serialize(writer, this);
            return writer.ToString();
            }

        /// <summary>
        /// Throws on text that is not such XML.
        /// </summary>
        public static MetadataQuantified Deserialize(string xml)
            {
            return (MetadataQuantified) new XmlSerializer(typeof(MetadataQuantified)).Deserialize(new StringReader(xml));
            }
        }
    }
