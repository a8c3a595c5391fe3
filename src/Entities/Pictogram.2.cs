/*
 * Entity for one stored pictogram: its folder, name, full image bytes and thumbnail bytes.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace ObriZa.Entities
{
    public class Pictogram : DBObject
    {
        public string FolderId { get; set; }
        public string Name { get; set; }
        public byte[] Data { get; set; }
        public byte[] Thumb { get; set; }
        /// <summary>
        /// Dapper.Contrib leaves Computed properties out of inserts and updates.
        /// </summary>
        [Dapper.Contrib.Extensions.Computed]
        public string CacheKey { get; set; }
    }
}
