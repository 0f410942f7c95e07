/*
 * Entity for a named group of Action entities. The constructor starts its Action collection as an
 * empty set.
 */
using System;
using System.Collections.Generic;

namespace Talrato.Fms.Data.Models
{
    public class ActionGroup
    {
        public ActionGroup()
        {
            Action = new HashSet<Action>();
        }

        public int Id { get; set; }
        public string Name { get; set; }

        public ICollection<Action> Action { get; set; }
    }
}
