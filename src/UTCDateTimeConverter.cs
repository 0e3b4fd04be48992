using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Talrenia.AspNetCore.Mvc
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
      // Appends Z to the round-trip form, so only values already in UTC stay correct; a Utc-kind
      // value would end in ZZ.
      string text = ((System.DateTime)value).ToString("o") + "Z";

      writer.WriteValue(text);
    }
  }
} 
