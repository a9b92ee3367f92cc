using System;
using JalneLia.Models.Interfaces;

namespace JalneLia.Models
{
    /// <summary>
    /// Only holds a property's value and metadata; IsEditable is nullable, so "not specified" is
    /// distinct from false.
    /// </summary>
    public class PropertyValue : IPropertyValue
    {
        public bool? IsEditable { get; set; }
        public Type Type { get; set; }
        public string Source { get; set; }
        public string HelpText { get; set; }
        public string Value { get; set; }
    }
}
