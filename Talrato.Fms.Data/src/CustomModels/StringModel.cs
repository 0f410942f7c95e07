namespace Talrato.Fms.Data.CustomModels
{
    /// <summary>
    /// This wraps a single string so it can be bound or serialized as an object with a Value
    /// property.
    /// </summary>
    public class StringModel
    {
        public string Value { get; set; }

        /// <summary>
        /// Creates an empty StringModel.
        /// </summary>
        public StringModel()
        {
        }

        /// <summary>
        /// Creates a StringModel from a string.
        /// </summary>
        public StringModel(string value)
        {
            Value = value;
        }
    }
}
