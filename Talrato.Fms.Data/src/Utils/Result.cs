/*
 * Carries an operation's success flag, messages, returned value and an optional SearchFilter. A
 * new Result starts as failed with an empty message list.
 */
using Talrato.Fms.Data.CustomModels;
using System.Collections.Generic;

namespace Talrato.Fms.Data.Utils
{
    public class Result<T>
    {
        public bool Success { get; set; }
        public List<string> MessageList { get; set; }
        public T ReturnObject { get; set; }
        public SearchFilter Filter { get; set; }

        public Result()
        {
            Success = false;
            MessageList = new List<string>();
        }

        /// <summary>
        /// Copies the messages into a new list but shares the same ReturnObject. Filter is not
        /// copied and stays null.
        /// </summary>
        public Result(Result<T> result)
        {
            this.Success = result.Success;
            this.MessageList = new List<string>();
            foreach (var msg in result.MessageList)
            {
                this.MessageList.Add(msg);
            }
            this.ReturnObject = result.ReturnObject;
        }
    }
}
