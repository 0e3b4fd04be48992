using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Talrenia.AspNetCore.Mvc.Json.Converters
{ 
  public class UTCDateTimeConverter : DateTimeConverterBase
  {
    public UTCDateTimeConverter()
    {
    }

    /// <summary>
    /// A null token yields null, so the target should be a nullable DateTime.
    /// </summary>
    public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
    {
      if (reader.Value != null)
      {
        return (System.DateTime)reader.Value;
      }

      return null;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      // Writes the round-trip form in UTC: a Local value is converted, an Unspecified one is taken
      // as UTC.
      var date = (System.DateTime)value;
      string text = System.DateTime.SpecifyKind(date.Kind == System.DateTimeKind.Local ? date.ToUniversalTime() : date, System.DateTimeKind.Utc).ToString("o");

      writer.WriteValue(text);
    }
  }
} 
