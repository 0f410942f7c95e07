/*
 * Carries an action's id, group id, name and description; the second constructor copies those four
 * fields from a stored Action entity.
 */
namespace Talrato.Fms.Data.CustomModels
{
    public class ActionModel
    {
        public int Id { get; set; }
        public int ActionGroupId { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }

        public ActionModel()
        {
        }

        public ActionModel(Models.Action action)
        {
            Id = action.Id;
            ActionGroupId = action.ActionGroupId;
            Description = action.Description;
            Name = action.Name;
        }
    }
}
