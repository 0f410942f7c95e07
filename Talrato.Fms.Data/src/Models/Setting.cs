/*
 * Holds one key and value setting with a short version number.
 */
namespace Talrato.Fms.Data.Models
{
    // data model
    public class Setting
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public short Version { get; set; }
    }
}
