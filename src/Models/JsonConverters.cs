using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace TextbookGUI.Models
{
    /// <summary>
    /// Stores a colour in the book's JSON as its "#AARRGGBB" string.
    /// </summary>
    public class ColorJsonConverter : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return (Color)ColorConverter.ConvertFromString(reader.GetString());
        }

        public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }

    /// <summary>
    /// Stores a font in the book's JSON by its family name.
    /// </summary>
    public class FontFamilyJsonConverter : JsonConverter<FontFamily>
    {
        public override FontFamily Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return new FontFamily(reader.GetString());
        }

        public override void Write(Utf8JsonWriter writer, FontFamily value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.Source);
        }
    }
}
