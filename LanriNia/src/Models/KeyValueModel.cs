/*
 * Integer-keyed string value; BsonId makes Key the LiteDB document id.
 */
using LiteDB;

namespace LanriNia.Models
{
    internal class KeyValueModel
    {
        [BsonId]
        public int Key { get; set; }
        public string Value { get; set; }
    }
}
