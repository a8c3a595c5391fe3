/*
 * Serializes and parses JSON dates with a caller-supplied format string.
 */
using Newtonsoft.Json.Converters;

namespace ObriZa.Api
{
    public class DateFormatConverter : IsoDateTimeConverter
    {
        public DateFormatConverter(string format)
        {
            DateTimeFormat = format;
        }
    }
}
