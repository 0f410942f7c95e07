/*
 * Flattens a Codec entity to its id and type string; the parameterless constructor leaves both at
 * defaults.
 */
using Talrato.Fms.Data.Models;
using System;

namespace Talrato.Fms.Data.CustomModels
{
    public class CodecModel
    {
        public int Id { get; set; }
        public string Type { get; set; }

        public CodecModel() { }
        public CodecModel(Codec codec)
        {
            Id = codec.Id;
            Type = codec.Type;
        }
    }
}
