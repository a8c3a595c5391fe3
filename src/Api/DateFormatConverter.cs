/*
 * Makes Newtonsoft.Json read and write dates in a format chosen by the caller.
 */
using Newtonsoft.Json.Converters;

namespace ObriZa.Api
{
    public class DateFormatConverter : IsoDateTimeConverter
    {
        public DateFormatConverter(string format)
        {
            // Replaces the base converter's default ISO 8601 pattern.
            DateTimeFormat = format;
        }
    }
}
