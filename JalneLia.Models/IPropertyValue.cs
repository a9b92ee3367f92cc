/*
 * Describes one property value held as a string, with its type, source, help text and optional
 * editability.
 */
using System;

namespace JalneLia.Models
{
    public interface IPropertyValue
    {
        bool? IsEditable { get; set; }

        Type Type { get; set; }

        string Source { get; set; }

        string HelpText { get; set; }

        string Value { get; set; }
    }
}
