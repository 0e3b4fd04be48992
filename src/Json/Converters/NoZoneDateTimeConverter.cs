using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Talrenia.AspNetCore.Mvc.Json.Converters
{ 
  /// <summary>
  /// Writes dates as plain text in DateFormat with no zone, so the browser reads them as given;
  /// reading takes a DateTime from the reader or parses text written in DateFormat.
  /// </summary>
  public class NoZoneDateTimeConverter : DateTimeConverterBase
  {
    public string DateFormat { get; set; }

    /// <summary>
    /// Default gives e.g. 2024/03/05, dropping the time part entirely.
    /// </summary>
    public NoZoneDateTimeConverter(string DateFormat = "yyyy/MM/dd")
    {
      this.DateFormat = DateFormat;
    }

    public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
    {
      if (reader.Value is string text)
      {
        return System.DateTime.ParseExact(text, this.DateFormat, System.Globalization.CultureInfo.InvariantCulture);
      }

      if (reader.Value != null)
      {
        return (System.DateTime)reader.Value;
      }

      return null;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      string text = ((System.DateTime)value).ToString(this.DateFormat, System.Globalization.CultureInfo.InvariantCulture);

      writer.WriteValue(text);
    }
  }
} 
