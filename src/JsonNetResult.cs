/*
 * An MVC JSON result that serializes with Newtonsoft settings and chooses how dates are written
 * only when the result runs. The constructor gives each instance its own settings, defaults
 * DateFormat to LocalDateTime and ignores reference loops. Both the sync and async execute paths
 * rebuild the date converter from DateFormat first. DateFormat or CustomDateFormat can therefore
 * be changed any time before execution.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Talrenia.AspNetCore.Mvc.Json.Converters;

namespace Talrenia.AspNetCore.Mvc
{
    public class JsonNetResult : JsonResult
    {
        public JsonNetResult(object data) : base(data)
        {
            this.SerializerSettings = new JsonSerializerSettings();
            this.DateFormat = DateFormatMode.LocalDateTime;

            // An object that refers back to one already being written is skipped rather than
            // making serialization fail with a loop error.
            SerializerSettingsJson.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
        }

        public DateFormatMode DateFormat { get; set; }

        /// <summary>
        /// Read only when DateFormat is Custom, so it must be set in that mode.
        /// </summary>
        public string? CustomDateFormat { get; set; }

        /// <summary>
        /// The cast works because the constructor stores a JsonSerializerSettings. Replacing
        /// SerializerSettings with another type makes this getter throw InvalidCastException.
        /// </summary>
        public JsonSerializerSettings SerializerSettingsJson
        {
            get
            {
                return (JsonSerializerSettings)this.SerializerSettings;  
            } 
        }

        public enum DateFormatMode
        {
            ISO8601,
            LocalDate,
            LocalDateTime,
            Custom
        }

        private void SetDateSerializer()
        {
            // Clearing first leaves exactly one date converter per run. It also drops any
            // converters a caller added beforehand, and keeps repeated execution from stacking
            // converters.
            SerializerSettingsJson.Converters.Clear();
            SerializerSettingsJson.DateFormatHandling = DateFormatHandling.IsoDateFormat;

            switch (this.DateFormat)
            {
                case DateFormatMode.ISO8601:
                    {
                        SerializerSettingsJson.Converters.Add(new UTCDateTimeConverter());
                        break;
                    }
                case DateFormatMode.LocalDate:
                    {
                        SerializerSettingsJson.Converters.Add(new NoZoneDateTimeConverter("yyyy/MM/dd"));
                        break;
                    }
                case DateFormatMode.LocalDateTime:
                    {
                        SerializerSettingsJson.Converters.Add(new NoZoneDateTimeConverter("yyyy/MM/dd HH:mm:ss"));
                        break;
                    }
                case DateFormatMode.Custom:
                    {
                        SerializerSettingsJson.Converters.Add(new NoZoneDateTimeConverter(this.CustomDateFormat!));
                        break;
                    }
            }
        }

        public override void ExecuteResult(ActionContext context)
        {
            SetDateSerializer();
            base.ExecuteResult(context);
        }

        public override Task ExecuteResultAsync(ActionContext context)
        {
            SetDateSerializer();
            return base.ExecuteResultAsync(context);
        }
    }
}
