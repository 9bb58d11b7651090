using System;
using System.Collections.Generic;
using System.Globalization;
using Rendario.Common.Metadata;
using Rendario.Common.Metadata.Interfaces.Quantified;

namespace Rendario.Imaging
    {
    /// <summary>
    /// One key/value pair of the acquisition context.
    /// </summary>
    [Serializable()]
    public class MementoItem
        {
        private string key;
        private string value;

        public string Key
            {
            get { return key; }
            set { key = value; }
            }

        public string Value
            {
            get { return this.value; }
            set { this.value = value; }
            }
        }

    [Serializable()]
    public class MementoItemCollection : List<MementoItem>
        {
        }

    /// <summary>
    /// The acquisition context of an image.
    /// </summary>
    [Serializable()]
    public class Memento
        {
        private MementoItemCollection items;

        public MementoItemCollection Items
            {
            get { return items; }
            }

        public Memento(MementoItemCollection items)
            {
            this.items = items;
            }

        /// <summary>
        /// One Quantity for each item whose Value reads as a number in the invariant culture; the
        /// other items are left out.
        /// </summary>
        public static IMetadataQuantified ConvertToMetadata(Memento context)
            {
            var metadata = new MetadataQuantified();
            foreach (MementoItem item in context.Items)
                {
                double number;
                if (double.TryParse(item.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                    metadata.Quantities.Add(new Quantity { Name = item.Key, Value = number });
                    }
                }
            return metadata;
            }
        }
    }
