/*
 * Turns a XAML markup string from a WPF binding into a DrawingBrush by parsing it with XamlReader.
 * Each parsed brush is kept in a static dictionary keyed by the exact string, so later bindings
 * reuse the same object. Null, empty, non-string or unparseable input falls back to a built-in
 * default brush, and converting back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace JalneLia.Models.Converters
{
    public class StringToDrawingBrushConverter : IValueConverter
    {
        /// <summary>
        /// Shared by every converter instance; keys match on exact string content, so markup that
        /// differs only in whitespace is parsed and stored separately.
        /// </summary>
        private static Dictionary<string, DrawingBrush> _cache = new Dictionary<string, DrawingBrush>();

        private static string Default => "<DrawingBrush Stretch=\"Uniform\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:d=\"http://schemas.microsoft.com/expression/blend/2008\" xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\">\r\n<DrawingBrush.Drawing>\r\n<DrawingGroup>\r\n<GeometryDrawing Brush=\"#FF85CDDB\" Geometry=\"F1 M 51.0942,256.703L 84.8122,256.703L 76.382,242.104L 51.0942,256.703 Z \"/>\r\n<GeometryDrawing Brush=\"#FF85CDDB\" Geometry=\"F1 M 118.535,256.703L 152.252,198.299L 101.673,227.502L 101.673,256.703L 118.535,256.703 Z \"/>\r\n<GeometryDrawing Brush=\"#FFA5D867\" Geometry=\"F1 M 101.673,285.911L 152.254,256.703L 118.535,256.703L 101.673,285.911 Z \"/>\r\n<GeometryDrawing Brush=\"#FFA5D867\" Geometry=\"F1 M 76.382,242.104L 101.673,227.502L 101.673,169.094L 67.9515,227.502L 76.382,242.104 Z \"/>\r\n<GeometryDrawing Brush=\"#FFA5D867\" Geometry=\"F1 M 84.8122,256.703L 101.673,285.911L 101.673,256.703L 84.8122,256.703 Z \"/>\r\n<GeometryDrawing Brush=\"#FF85CDDB\" Geometry=\"F1 M 51.0942,198.297L 51.0942,256.703L 67.9515,227.502L 51.0942,198.297 Z \"/>\r\n<GeometryDrawing Brush=\"#FF0097BA\" Geometry=\"F1 M 152.252,198.299L 118.535,256.703L 152.254,256.703L 152.254,198.299L 152.252,198.299 Z \"/>\r\n<GeometryDrawing Brush=\"#FF0097BA\" Geometry=\"F1 M 101.673,227.502L 76.382,242.104L 84.8122,256.703L 101.673,256.703L 101.673,227.502 Z \"/>\r\n<GeometryDrawing Brush=\"#FF0097BA\" Geometry=\"F1 M 101.673,169.094L 51.0942,198.297L 67.9515,227.502L 101.673,169.094 Z \"/>\r\n</DrawingGroup>\r\n</DrawingBrush.Drawing>\r\n</DrawingBrush>";

        /// <summary>
        /// Parsed once when the type initializes, so every fallback returns this same brush object.
        /// </summary>
        private static DrawingBrush DefaultIcon { get; } = (DrawingBrush)XamlReader.Parse(Default);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string value makes the as-cast yield null, so it also takes this branch.
            if (string.IsNullOrEmpty(value as string))
            {
                return DefaultIcon;
            }

            var xaml = (string) value;
            try
            {
                // Only successful parses are added, so markup that fails is parsed again on every
                // call.
                if (_cache.ContainsKey(xaml))
                {
                    return _cache[xaml];
                }
                // If the markup parses to something other than a DrawingBrush, the cast throws and
                // the catch returns the default.
                var result = (DrawingBrush)XamlReader.Parse(xaml);
                _cache.Add(xaml, result);
                return result;
            }
            catch
            {
                return DefaultIcon;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
